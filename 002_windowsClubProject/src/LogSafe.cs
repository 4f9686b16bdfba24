/*
 * Masks card ids, named JSON string fields, lookup replies and form fields before they are logged.
 * Card is the single masking rule; JsonCard and FormCard apply it to one field inside a larger
 * text through regular expressions.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace windowsClubProject
{
    // Values that must not reach the logs unchanged: card ids identify a person and go to the wristband into
    // the pool (PCI), server messages carry a hostname and app keys. Fields that are genuinely needed to
    // trace a problem stay readable: wristband serials, JobIDs, reply lengths
    public static class LogSafe
    {
        // Four characters at the end are enough to match a swipe to a card a member says they used
        public static string Card(string card)
        {
            if (string.IsNullOrEmpty(card)) { return "(none)"; }

            // Examples: 1234567890 (10 characters) shows ******7890, 12345 shows ***45, and 123
            // shows only ***.
            int keep = card.Length >= 8 ? 4 : card.Length >= 4 ? 2 : 0;
            return new string('*', card.Length - keep) + card.Substring(card.Length - keep);
        }

        // Replace the values of the named string fields, at any nesting level. The message is re-written, so an
        // exception carrying that same message is covered too
        public static string Json(string json, params string[] fields)
        {
            if (string.IsNullOrEmpty(json)) { return json; }
            foreach (var name in fields)
            {
                // Only quoted string values are replaced, at any depth, so "key" : "x" becomes
                // "key" : "***"; numbers, booleans and nulls are left as they are.
                json = Regex.Replace(json,
                    "(\"" + Regex.Escape(name) + "\"\\s*:\\s*)\"[^\"]*\"",
                    "$1\"***\"");
            }
            return json;
        }

        // The card field itself, keeping its end
        public static string JsonCard(string json, string field)
        {
            if (string.IsNullOrEmpty(json)) { return json; }
            // Group 1 keeps the field name and opening quote, group 2 is the value that Card
            // masks.
            return Regex.Replace(json,
                "(\"" + Regex.Escape(field) + "\"\\s*:\\s*\")([^\"]*)\"",
                m => m.Groups[1].Value + Card(m.Groups[2].Value) + "\"");
        }

        // A reply to /receiveInformationAboutSwipe carries the user's name, membership, photo and facilities:
        // keep the shape of it (length, field names) and nothing else. Replies are JSON or form-encoded
        public static string LookupReply(string reply)
        {
            if (string.IsNullOrEmpty(reply)) { return "(empty)"; }
            try
            {
                // Only text starting with { is parsed, so a JSON array counts as not JSON; only
                // top-level field names are listed.
                if (reply.TrimStart().StartsWith("{"))
                {
                    var fields = Newtonsoft.Json.Linq.JObject.Parse(reply).Properties().Select(p => p.Name).ToList();
                    return $"JSON, {reply.Length} characters, fields: {string.Join(", ", fields)}";
                }
            }
            catch (Newtonsoft.Json.JsonException) { /* not JSON */ }
            return $"not JSON, {reply.Length} characters";
        }

        // Form-encoded bodies carry the member id and swipe on the same lines the diagnostics read
        public static string FormCard(string body, string field)
        {
            if (string.IsNullOrEmpty(body)) { return body; }
            // Matches the field only at the start or after an &, so a longer name ending the same
            // way is not caught: member_id=12345678&x=1 becomes member_id=****5678&x=1.
            return Regex.Replace(body,
                "(^|&)(" + Regex.Escape(field) + "=)([^&]*)",
                m => m.Groups[1].Value + m.Groups[2].Value + Card(m.Groups[3].Value));
        }
    }
}
