/*
 * Defines the line-based JSON protocol shared by client and service: a message is one UTF-8 line
 * of at most MaxBytes bytes. Parse builds a Request only after checking the size, duplicate keys,
 * the exact key set for each command, version 1, a GUID id, and each field's type and range. Every
 * failure inside Parse surfaces as the same INVALID_REQUEST Fault, whichever check failed. Config
 * renders a validated Profile as WireGuard configuration text, and Reply wraps a result or a Fault
 * in the versioned envelope sent back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web.Script.Serialization;

namespace FendaLor
{
    /// <summary>
    /// Carries a machine-readable Code beside the human message; Reply copies both into the error
    /// object.
    /// </summary>
    public sealed class Fault : Exception
    {
        public readonly string Code;
        public Fault(string code, string message) : base(message) { Code = code; }
    }

    /// <summary>
    /// Parse sets Config only for connect, and sets Protection only when the request has a
    /// protection object.
    /// </summary>
    public sealed class Request
    {
        public string Id;
        public string Command;
        public Profile Config;
        public Protection Protection;
    }

    public sealed class Profile
    {
        public string PrivateKey, PublicKey, EndpointAddress;
        public string[] Address, Dns;
        public int EndpointPort;
    }

    public sealed class Protection
    {
        public bool KillSwitch, AllowLocalNetwork;
    }

    public static class Protocol
    {
        /// <summary>
        /// One limit for the request line, the pipe buffers, the JSON serializer length and the
        /// size check in Parse.
        /// </summary>
        public const int MaxBytes = 64 * 1024;
        /// <summary>
        /// No byte-order mark is emitted, and invalid bytes throw instead of being replaced, so
        /// malformed UTF-8 fails decoding.
        /// </summary>
        public static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Returns a new serializer on each call, with the input length capped at MaxBytes and
        /// nesting depth at 16.
        /// </summary>
        public static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = MaxBytes, RecursionLimit = 16 };
        }

        private static Fault Invalid() { return new Fault("INVALID_REQUEST", "The service request is invalid."); }

        /// <summary>
        /// Reads one byte at a time, so nothing after the newline is taken from the stream. Up to
        /// MaxBytes bytes before the newline are accepted; a further non-newline byte ends the loop
        /// and throws. End of stream before a newline also throws INVALID_REQUEST, and trailing
        /// carriage returns are trimmed.
        /// </summary>
        public static string ReadLine(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                while (buffer.Length <= MaxBytes)
                {
                    int value = stream.ReadByte();
                    if (value == -1) throw Invalid();
                    if (value == 10) return Utf8.GetString(buffer.ToArray()).TrimEnd('\r');
                    buffer.WriteByte((byte)value);
                }
                throw Invalid();
            }
        }

        /// <summary>
        /// The limit of MaxBytes + 1 counts the added newline, matching what ReadLine accepts.
        /// Flushing hands the whole line to the peer immediately.
        /// </summary>
        public static void WriteLine(Stream stream, string value)
        {
            byte[] bytes = Utf8.GetBytes(value + "\n");
            if (bytes.Length > MaxBytes + 1) throw Invalid();
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        /// <summary>
        /// Scans the raw text so a key repeated within one object is rejected before deserializing
        /// into a dictionary. Each '{' pushes a new key set and each '[' pushes null. A string
        /// followed by optional whitespace and ':' is decoded and added to the innermost set, so in
        /// {"a":1,"a":2} the second Add fails. Strings are skipped whole, honouring backslash
        /// escapes, so braces or colons inside them are not counted.
        /// </summary>
        private static void RejectDuplicates(string text)
        {
            var stack = new Stack<HashSet<string>>();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '{') stack.Push(new HashSet<string>(StringComparer.Ordinal));
                else if (ch == '[') stack.Push(null);
                else if (ch == '}' || ch == ']') { if (stack.Count == 0) throw Invalid(); stack.Pop(); }
                else if (ch == '"')
                {
                    int start = i++;
                    for (; i < text.Length; i++)
                        if (text[i] == '\\') i++;
                        else if (text[i] == '"') break;
                    // A string with no closing quote is rejected.
                    if (i == text.Length) throw Invalid();
                    int next = i + 1;
                    while (next < text.Length && char.IsWhiteSpace(text[next])) next++;
                    if (next < text.Length && text[next] == ':')
                    {
                        // A key outside any object, or directly inside an array, is invalid.
                        if (stack.Count == 0 || stack.Peek() == null) throw Invalid();
                        string key = Json().Deserialize<string>(text.Substring(start, i - start + 1));
                        if (!stack.Peek().Add(key)) throw Invalid();
                    }
                }
            }
        }

        /// <summary>
        /// Requires a JSON object with exactly the listed keys. The count must equal keys.Length
        /// and each key must be present, so a missing key and an extra key both fail.
        /// </summary>
        public static Dictionary<string, object> Object(object value, params string[] keys)
        {
            var result = value as Dictionary<string, object>;
            if (result == null || result.Count != keys.Length || keys.Any(k => !result.ContainsKey(k))) throw Invalid();
            return result;
        }
        private static string StringValue(object value) { string s = value as string; if (s == null) throw Invalid(); return s; }
        /// <summary>
        /// Accepts only values the serializer produced as int; values deserialized as another
        /// numeric type are rejected.
        /// </summary>
        private static int Integer(object value) { if (!(value is int)) throw Invalid(); return (int)value; }
        private static bool Boolean(object value) { if (!(value is bool)) throw Invalid(); return (bool)value; }

        /// <summary>
        /// Accepts only the canonical 44-character base64 encoding of 32 bytes, and rejects
        /// all-zero keys. The value must round-trip exactly, so a non-canonical tail fails.
        /// Malformed base64 throws FormatException, which Parse turns into INVALID_REQUEST.
        /// </summary>
        private static string Key(object value)
        {
            string encoded = StringValue(value);
            if (encoded.Length != 44) throw Invalid();
            byte[] raw = Convert.FromBase64String(encoded);
            if (raw.Length != 32 || Convert.ToBase64String(raw) != encoded || raw.All(b => b == 0)) throw Invalid();
            return encoded;
        }

        public static IPAddress Literal(string s)
        {
            IPAddress ip;
            if (s.Length > 45 || s.Contains('%') || !IPAddress.TryParse(s, out ip) ||
                (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6))
                throw Invalid();
            if (ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != s) throw Invalid();
            if (ip.IsIPv4MappedToIPv6) throw Invalid();
            return ip;
        }

        /// <summary>
        /// Takes a list of 1 to 4 strings. With cidr, each must be address/prefix, with a prefix of
        /// 1–32 for IPv4 or 1–128 for IPv6; otherwise each is a bare address. Each address must
        /// pass ValidateUnicast, and results are rebuilt from the parsed address, e.g.
        /// 2001:DB8::1/64 comes back as 2001:db8::1/64.
        /// </summary>
        private static string[] Addresses(object value, bool cidr)
        {
            var list = value as object[];
            if (list == null || list.Length == 0 || list.Length > 4) throw Invalid();
            return list.Select(item =>
            {
                string text = StringValue(item);
                if (!cidr)
                {
                    var single = Literal(text);
                    ValidateUnicast(single);
                    return single.ToString();
                }
                string[] parts = text.Split('/');
                int prefix;
                if (parts.Length != 2 || !int.TryParse(parts[1], out prefix)) throw Invalid();
                var ip = Literal(parts[0]);
                ValidateUnicast(ip);
                if (prefix < 1 || prefix > (ip.AddressFamily == AddressFamily.InterNetwork ? 32 : 128)) throw Invalid();
                return ip + "/" + prefix;
            }).ToArray();
        }

        private static void ValidateUnicast(IPAddress ip)
        {
            byte[] raw = ip.GetAddressBytes();
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any) ||
                ip.IsIPv6Multicast || ip.IsIPv6LinkLocal ||
                (raw.Length == 4 && (raw[0] >= 224 || raw[0] == 0 || (raw[0] == 169 && raw[1] == 254))))
                throw Invalid();
        }

        public static Request Parse(string text)
        {
            try
            {
                // Measured in UTF-8 bytes, not characters, before any scanning or deserializing.
                if (Utf8.GetByteCount(text) > MaxBytes) throw Invalid();
                RejectDuplicates(text);
                var root = Json().DeserializeObject(text) as Dictionary<string, object>;
                if (root == null || !root.ContainsKey("command")) throw Invalid();
                string command = StringValue(root["command"]);
                // Each command fixes the full top-level key set. connect needs all five keys,
                // setProtection has no config, and getHealth and disconnect carry only version, id
                // and command.
                if (command == "connect") Object(root, "version", "id", "command", "config", "protection");
                else if (command == "setProtection") Object(root, "version", "id", "command", "protection");
                else if (command == "getHealth" || command == "disconnect") Object(root, "version", "id", "command");
                else throw Invalid();
                if (Integer(root["version"]) != 1) throw Invalid();
                string id = StringValue(root["id"]);
                Guid guid;
                // Only the hyphenated "D" form with 8-4-4-4-12 hex digits and no braces passes.
                if (!Guid.TryParseExact(id, "D", out guid)) throw Invalid();
                var request = new Request { Id = id, Command = command };
                if (root.ContainsKey("protection"))
                {
                    var p = Object(root["protection"], "killSwitch", "allowLocalNetwork");
                    request.Protection = new Protection
                    {
                        KillSwitch = Boolean(p["killSwitch"]),
                        AllowLocalNetwork = Boolean(p["allowLocalNetwork"])
                    };
                }
                if (command == "connect")
                {
                    var c = Object(root["config"], "privateKey", "publicKey", "address", "dns", "endpointAddress", "endpointPort");
                    var endpoint = Literal(StringValue(c["endpointAddress"]));
                    ValidateUnicast(endpoint);
                    int port = Integer(c["endpointPort"]);
                    if (port < 1 || port > 65535) throw Invalid();
                    request.Config = new Profile
                    {
                        PrivateKey = Key(c["privateKey"]), PublicKey = Key(c["publicKey"]),
                        Address = Addresses(c["address"], true), Dns = Addresses(c["dns"], false),
                        EndpointAddress = endpoint.ToString(), EndpointPort = port
                    };
                    // A DNS server equal to the endpoint is refused. Both sides come from
                    // IPAddress.ToString, so they compare in normalized form.
                    if (request.Config.Dns.Contains(request.Config.EndpointAddress)) throw Invalid();
                }
                return request;
            }
            catch (Fault) { throw; }
            catch { throw Invalid(); }
        }

        /// <summary>
        /// AllowedIPs lists four /1 ranges that together cover all IPv4 and IPv6 space, then adds
        /// each DNS server as a host route: /128 if it contains a colon, otherwise /32. An IPv6
        /// endpoint is bracketed so the port separator is unambiguous, e.g. [2001:db8::1]:51820.
        /// </summary>
        public static string Config(Profile p)
        {
            return "[Interface]\nPrivateKey = " + p.PrivateKey + "\nAddress = " + string.Join(", ", p.Address) +
                "\nDNS = " + string.Join(", ", p.Dns) + "\n\n[Peer]\nPublicKey = " + p.PublicKey +
                "\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1, " +
                string.Join(", ", p.Dns.Select(ip => ip + (ip.Contains(":") ? "/128" : "/32"))) +
                "\nEndpoint = " + (p.EndpointAddress.Contains(":") ? "[" + p.EndpointAddress + "]" : p.EndpointAddress) +
                ":" + p.EndpointPort + "\nPersistentKeepalive = 25\n";
        }

        /// <summary>
        /// Both shapes carry version 1 and the id, which may be null. Success adds ok true and
        /// result; failure adds ok false and an error object holding the Fault's code and message.
        /// </summary>
        public static string Reply(string id, object result, Fault fault)
        {
            // codeql[cs/web/xss] Serializes typed protocol objects as JSON named-pipe/process output, never HTML.
            return Json().Serialize(fault == null
                ? new Dictionary<string, object> { { "version", 1 }, { "id", id }, { "ok", true }, { "result", result } }
                : new Dictionary<string, object> { { "version", 1 }, { "id", id }, { "ok", false },
                    { "error", new Dictionary<string, object> { { "code", fault.Code }, { "message", fault.Message } } } });
        }
    }
}
