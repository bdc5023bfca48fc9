/*
 * Checks a wallet request against backend state before the terminal shows it, and reads the result
 * back out of a response packet. Resolve accepts only the two wallet actions and throws
 * InvalidDataException when any ledger, quorum or argument fact disagrees. It returns a small
 * kind-and-id map, which the message bridge stores as publicWalletProjection. FromPacket later
 * recovers that map from a successful response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Obnerix.Desktop
{
    public static class PublicWalletPresentation
    {
        /// <summary>
        /// Both helpers return null for a null map, a missing key or a value of another type, so
        /// lookups can chain without checks.
        /// </summary>
        private static string Text(Dictionary<string, object> map, string name)
        {
            return map != null && map.TryGetValue(name, out var value) ? value as string : null;
        }

        private static Dictionary<string, object> Map(Dictionary<string, object> map, string name)
        {
            return map != null && map.TryGetValue(name, out var value) ? value as Dictionary<string, object> : null;
        }

        private static void Require(bool accepted)
        {
            if (!accepted) throw new InvalidDataException("Invalid public wallet transaction facts");
        }

        public static bool IsAction(string action)
        {
            return string.Equals(action, "sendPublic", StringComparison.OrdinalIgnoreCase)
                || string.Equals(action, "buyWasHal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each check throws on failure, so a returned map means every fact held.
        /// </summary>
        public static Dictionary<string, object> Resolve(string action, Dictionary<string, object> args, Dictionary<string, object> state)
        {
            Require(IsAction(action));
            var ledger = Map(state, "publicLedger");
            var neighborhood = Map(state, "config");
            string address = Text(ledger, "address");
            string ledgerAccount = Text(ledger, "account");
            // The ledger's domain and committee must equal fixed strings and its safety field the
            // string-table value.
            Require(Text(ledger, "domain") == "S-WAS" && Text(ledger, "committee") == "local-neighborhood-quorum" && Text(ledger, "safety") == Resources.StringTable.CachedString483());
            // Phase must match exactly, while the verdict ignores case.
            Require(Text(neighborhood, "phase") == "finalized" && string.Equals(Text(neighborhood, "verdict"), "approve", StringComparison.OrdinalIgnoreCase));
            // The account must match exactly and be non-empty; the address may differ from
            // expectedAddress only in case.
            Require(!string.IsNullOrEmpty(ledgerAccount) && ledgerAccount == Text(args, "ledgerAccount") && string.Equals(address, Text(args, "expectedAddress"), StringComparison.OrdinalIgnoreCase));
            // Only 40 lowercase hex digits after "0x" pass, and the all-zero address is refused.
            Require(address != null && Regex.IsMatch(address, "^0x[0-9a-f]{40}$") && !Regex.IsMatch(address, "^0x0{40}$"));
            string expectedBase = Text(args, "expectedBase");
            // expectedBase is optional; when given it must match the ledger's entryHash, ignoring
            // case.
            Require(string.IsNullOrEmpty(expectedBase) || string.Equals(expectedBase, Text(ledger, "entryHash"), StringComparison.OrdinalIgnoreCase));
            if (string.Equals(action, "sendPublic", StringComparison.OrdinalIgnoreCase))
            {
                // A send is identified by the wallet address alone.
                return new Dictionary<string, object> { ["kind"] = "send", ["id"] = address };
            }
            string expectedStatus = Text(args, "expectedStatus");
            if (!string.IsNullOrEmpty(expectedStatus))
            {
                // A given expectedStatus must fit the string-table pattern and equal the
                // checkpoint quote's activationId.
                var quote = Map(Map(ledger, "economicCheckpoint"), "quote");
                Require(Regex.IsMatch(expectedStatus, Resources.StringTable.CachedString528()) && string.Equals(expectedStatus, Text(quote, "activationId"), StringComparison.OrdinalIgnoreCase));
            }
            // Without a status the id is "facts-local-public-wallet:buy-was:" plus the address;
            // with one it is "was400-exchange:wasbtc400exchange:" plus the status, and both get
            // the "public-wallet:" prefix.
            string id = string.IsNullOrEmpty(expectedStatus) ? "facts-local-public-wallet:buy-was:" + address : "was400-exchange:wasbtc400exchange:" + expectedStatus;
            return new Dictionary<string, object> { ["kind"] = "exchange", ["id"] = "public-wallet:" + id };
        }

        /// <summary>
        /// Returns null unless "ok" is the boolean true; malformed JSON throws from the
        /// deserializer.
        /// </summary>
        public static Dictionary<string, object> FromPacket(string packetJson)
        {
            var envelope = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 128 }.DeserializeObject(packetJson) as Dictionary<string, object>;
            if (envelope == null || !envelope.TryGetValue("ok", out var ok) || !(ok is bool success) || !success) return null;
            return Map(Map(envelope, "state"), "publicWalletProjection");
        }
    }
}
