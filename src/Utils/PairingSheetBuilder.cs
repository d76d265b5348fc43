/*
 * Turns one round into a printable HTML document: a heading, the pairings ordered by table, then,
 * on a new printed page, every player in name order with their table and opponent. Names are
 * HTML-encoded as they are written, so player or tournament text cannot add markup. BuildFileName
 * gives the matching file name from the sanitised tournament name and the round number.
 */
using System.Net;
using System.Text;
using MiteRa.Models;
using MiteRa.Persistence;

namespace MiteRa.Utils
{
    /// <summary>
    /// Builds the printable pairing sheet of a round: one self-contained HTML document with the
    /// pairings by table on page 1 and an alphabetical player lookup on page 2.
    /// </summary>
    public static class PairingSheetBuilder
    {
        /// <summary>
        /// The "page" class forces a print page break before the lookup section; both the current
        /// and the older break property are set.
        /// </summary>
        private const string Style =
            "body { font-family: 'Segoe UI', Arial, sans-serif; color: #2C3E50; margin: 24px; }" +
            "h1 { font-size: 22px; margin: 0 0 4px 0; }" +
            "h2 { font-size: 16px; margin: 16px 0 8px 0; }" +
            "p { color: #7F8C8D; margin: 0; }" +
            "table { width: 100%; border-collapse: collapse; font-size: 14px; }" +
            "th, td { border: 1px solid #BDC3C7; padding: 6px 10px; text-align: left; }" +
            "th { background: #2C3E50; color: #FFFFFF; }" +
            ".page { break-before: page; page-break-before: always; }";

        public static string BuildHtml(Tournament tournament, Round round)
        {
            // Encoded once and reused in both the heading and the title.
            var name = WebUtility.HtmlEncode(tournament.Name);
            // Built once and repeated at the top of both pages.
            var heading = $"<h1>{name}</h1><p>{tournament.Date:yyyy-MM-dd} • Round {round.RoundNumber}</p>";

            var html = new StringBuilder();
            html.Append("<!DOCTYPE html><html><head><meta charset=\"utf-8\">");
            html.Append($"<title>{name} — Round {round.RoundNumber} Pairings</title>");
            html.Append($"<style>{Style}</style></head><body>");

            // Page 1: pairings by table
            html.Append(heading);
            html.Append("<h2>Pairings by table</h2>");
            html.Append("<table><tr><th>Table</th><th>Player 1</th><th>Player 2</th></tr>");
            // Sorted by table only here; the lookup below reads the pairings in stored order and
            // sorts by name.
            foreach (var pairing in round.Pairings.OrderBy(p => p.TableNumber))
            {
                // A bye prints "BYE" in the second column because there is no opponent.
                html.Append($"<tr><td>{pairing.TableNumber}</td><td>{Encode(pairing.Player1)}</td>" +
                            $"<td>{(pairing.IsBye ? "BYE" : Encode(pairing.Player2))}</td></tr>");
            }
            html.Append("</table>");

            // Page 2: every player A to Z with their table and opponent
            var lookup = new List<(Player? Player, int Table, string Opponent)>();
            foreach (var pairing in round.Pairings)
            {
                // Player 1 always gets a lookup row; for a bye the opponent is "BYE".
                lookup.Add((pairing.Player1, pairing.TableNumber, pairing.IsBye ? "BYE" : Encode(pairing.Player2)));
                // Player 2 gets a mirrored row only in a real game, so Cnut against Bjorn on table
                // 3 yields both "Bjorn|3|Cnut" and "Cnut|3|Bjorn".
                if (!pairing.IsBye && pairing.Player2 != null)
                    lookup.Add((pairing.Player2, pairing.TableNumber, Encode(pairing.Player1)));
            }

            html.Append("<div class=\"page\">");
            html.Append(heading);
            html.Append("<h2>Player lookup</h2>");
            html.Append("<table><tr><th>Player</th><th>Table</th><th>Opponent</th></tr>");
            // Ordinal order ignoring case, so "anna" comes before "Bjorn".
            foreach (var entry in lookup.OrderBy(e => e.Player?.Name, StringComparer.OrdinalIgnoreCase))
            {
                html.Append($"<tr><td>{Encode(entry.Player)}</td><td>{entry.Table}</td><td>{entry.Opponent}</td></tr>");
            }
            html.Append("</table></div></body></html>");

            return html.ToString();
        }

        public static string BuildFileName(Tournament tournament, Round round)
        {
            // Example: "North/South Cup" in round 3 gives "North_South_Cup_Round3_Pairings.pdf".
            return $"{TournamentTransferService.SanitizeFileName(tournament.Name)}_Round{round.RoundNumber}_Pairings.pdf";
        }

        private static string Encode(Player? player)
        {
            // A missing player or name is printed as "Unknown".
            return WebUtility.HtmlEncode(player?.Name ?? "Unknown");
        }
    }
}
