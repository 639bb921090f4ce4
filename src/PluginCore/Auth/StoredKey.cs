/*
 * Reads and writes an API key in a JSON document under one of two fields, a plain string or a
 * base64 sealed form, with sealing and unsealing supplied by the caller as Transform delegates. On
 * read, the sealed field wins when it decodes to a non-empty string. Otherwise the plain field is
 * used, and a flag reports that a sealed value was present but unreadable. On write, exactly one
 * of the two fields is left holding the key.
 */
using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace SelleLix.PluginCore.Auth
{
    public static class StoredKey
    {
        public delegate byte[] Transform(byte[] data, byte[] entropy);

        public const string PlainField = "api_key";
        public const string ProtectedField = "api_key_dpapi";
        /// <summary>
        /// EntropyText is a const, so it is usable here despite being declared below; Write and
        /// TryUnprotect both pass these bytes, so unsealing only works with the same text used for
        /// sealing.
        /// </summary>
        internal static readonly byte[] Entropy = Encoding.UTF8.GetBytes(EntropyText);
        public const string EntropyText = "SelleLix.plugin-key.v1";
        public const bool WriteProtected = false;

        public static string? Resolve(string? plain, string? protectedBase64, Transform unprotect)
            => Resolve(plain, protectedBase64, unprotect, out _);

        /// <summary>
        /// Examples: an undecodable sealed value with plain "k" returns "k" and sets the flag; with
        /// an empty plain it returns null and sets the flag; no sealed value and an empty plain
        /// returns null with the flag clear.
        /// </summary>
        private static string? Resolve(string? plain, string? protectedBase64, Transform unprotect, out bool protectedUnreadable)
        {
            protectedUnreadable = false;
            if (!string.IsNullOrEmpty(protectedBase64))
            {
                string? recovered = TryUnprotect(protectedBase64!, unprotect);
                if (!string.IsNullOrEmpty(recovered)) return recovered;
                protectedUnreadable = true;
            }

            return string.IsNullOrEmpty(plain) ? null : plain;
        }

        public static string? Read(JObject doc, Transform unprotect, out bool protectedUnreadable)
            => Resolve(AsString(doc[PlainField]), AsString(doc[ProtectedField]), unprotect, out protectedUnreadable);

        /// <summary>
        /// Returns false only when sealing was requested and failed, after falling back to the
        /// plain field. A null or empty key skips sealing and is written to the plain field as
        /// given.
        /// </summary>
        public static bool Write(JObject doc, string? key, bool protectedForm, Transform protect)
        {
            if (protectedForm && !string.IsNullOrEmpty(key))
            {
                byte[]? sealedBytes = null;
                try { sealedBytes = protect(Encoding.UTF8.GetBytes(key!), Entropy); }
                catch (Exception) { sealedBytes = null; }

                if (sealedBytes != null && sealedBytes.Length > 0)
                {
                    doc.Remove(PlainField);
                    doc[ProtectedField] = Convert.ToBase64String(sealedBytes);
                    return true;
                }

                doc.Remove(ProtectedField);
                doc[PlainField] = key;
                return false;
            }

            doc.Remove(ProtectedField);
            doc[PlainField] = key;
            return true;
        }

        private static string? TryUnprotect(string base64, Transform unprotect)
        {
            byte[] sealedBytes;
            try { sealedBytes = Convert.FromBase64String(base64); }
            catch (FormatException) { return null; }

            byte[]? plain;
            try { plain = unprotect(sealedBytes, Entropy); }
            catch (Exception) { return null; }
            // Null or empty output counts as failure, which Resolve treats the same as an
            // undecodable value.
            if (plain == null || plain.Length == 0) return null;

            // The decoder throws on invalid UTF-8, as an ArgumentException subtype, so bad bytes
            // yield null rather than a string with replacement characters.
            try { return new UTF8Encoding(false, true).GetString(plain); }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Non-string tokens such as numbers or JSON null are treated as absent.
        /// </summary>
        private static string? AsString(JToken? token)
            => token == null || token.Type != JTokenType.String ? null : (string?)token;
    }
}
