// Stands in for the business server's HTTP sign-in: a bearer token, the Windows account of the server's process (loopback), or a user name and password by NTLM.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Pivotal.Authentication.Client;
using Pivotal.Interop.Com.InMemory;

namespace Pivotal.ProxyServer
{
    /// <summary>
    /// Finds the signed-in user of a request. A bearer token names a user of the system. A request without credentials
    /// comes from the server's own machine (loopback only): it is the process's Windows account when it claims that
    /// account's name (or the user it maps to), else it is challenged for NTLM, and the NTLM answer is checked against
    /// the user's password in the system file.
    /// </summary>
    internal sealed class ProxySignIn
    {
        // The challenges sent in the last minute: the answer may come on another connection than the challenge.
        private readonly List<KeyValuePair<DateTime, byte[]>> m_challenges = new List<KeyValuePair<DateTime, byte[]>>();

        /// <summary>The user, or null when the response now holds a challenge; a refused sign-in throws.</summary>
        internal MemProfile User(HttpListenerRequest request, string systemName, string claimedName, HttpListenerResponse response)
        {
            MemSystem system = MemSystem.Open(systemName);
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            if (authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var claims = new TokenManager(null, authorization.Substring(7).Trim(), null, false);
                DataRow row = claims.ExpiresUtc <= DateTimeOffset.UtcNow ? null : MemProfile.FindUser(system, claims.UserName);
                return row == null ? throw Refused("no valid token for a user of this system") : new MemProfile(system, row);
            }
            if (authorization.StartsWith("NTLM ", StringComparison.OrdinalIgnoreCase))
                return Ntlm(system, request, Convert.FromBase64String(authorization.Substring(5).Trim()), response);

            DataRow windows = MemProfile.FindWindowsUser(system, Environment.UserDomainName, Environment.UserName);
            if (windows != null && (string.IsNullOrEmpty(claimedName) || Same(claimedName, Environment.UserName) || Same(claimedName, MemSystem.Str(windows, "Login_Name"))))
                return new MemProfile(system, windows);
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "NTLM");
            return null;
        }

        private static bool Same(string login, string name)
        {
            int i = login.IndexOf('\\');
            return string.Equals(i >= 0 ? login.Substring(i + 1) : login, name, StringComparison.OrdinalIgnoreCase);
        }

        private static COMException Refused(string why) => new COMException("Logon failed: " + why + ".", MemSystem.E_ACCESSDENIED);

        private MemProfile Ntlm(MemSystem system, HttpListenerRequest request, byte[] message, HttpListenerResponse response)
        {
            if (message.Length < 12 || Encoding.ASCII.GetString(message, 0, 7) != "NTLMSSP")
                throw Refused("not an NTLM message");
            if (message[8] == 1)
            {
                // Type 2: Unicode, NTLM, the challenge; no target name, no target information.
                var challenge = new byte[8];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(challenge);
                lock (m_challenges)
                {
                    m_challenges.RemoveAll(c => c.Key < DateTime.UtcNow.AddMinutes(-1));
                    m_challenges.Add(new KeyValuePair<DateTime, byte[]>(DateTime.UtcNow, challenge));
                }
                var type2 = new byte[48];
                Encoding.ASCII.GetBytes("NTLMSSP\0").CopyTo(type2, 0);
                type2[8] = 2;
                BitConverter.GetBytes(48).CopyTo(type2, 16);
                BitConverter.GetBytes(0x00000201).CopyTo(type2, 20);
                challenge.CopyTo(type2, 24);
                BitConverter.GetBytes(48).CopyTo(type2, 44);
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "NTLM " + Convert.ToBase64String(type2));
                return null;
            }
            bool unicode = (BitConverter.ToInt32(message, 60) & 1) != 0;
            byte[] lm = Buffer(message, 12), nt = Buffer(message, 20);
            Encoding text = unicode ? Encoding.Unicode : Encoding.ASCII;
            string domain = text.GetString(Buffer(message, 28)), userName = text.GetString(Buffer(message, 36));
            DataRow row = MemProfile.FindUser(system, userName);
            lock (m_challenges)
            {
                int answered = row == null ? -1 : m_challenges.FindIndex(c => Verify(MemSystem.Str(row, "Password") ?? string.Empty, userName, domain, c.Value, lm, nt));
                if (answered < 0)
                    throw Refused("wrong user name or password");
                m_challenges.RemoveAt(answered);
            }
            return new MemProfile(system, row);
        }

        private static byte[] Buffer(byte[] message, int at)
        {
            int length = BitConverter.ToUInt16(message, at), offset = BitConverter.ToInt32(message, at + 4);
            return message.Skip(offset).Take(length).ToArray();
        }

        // NTLMv2 (a response longer than 24 bytes), NTLM2 session (LM = client challenge and zeros) or NTLMv1.
        private static bool Verify(string password, string user, string domain, byte[] server, byte[] lm, byte[] nt)
        {
            byte[] hash = Md4(Encoding.Unicode.GetBytes(password));
            if (nt.Length > 24)
            {
                byte[] v2 = new HMACMD5(hash).ComputeHash(Encoding.Unicode.GetBytes(user.ToUpperInvariant() + domain));
                byte[] proof = new HMACMD5(v2).ComputeHash(server.Concat(nt.Skip(16)).ToArray());
                return proof.SequenceEqual(nt.Take(16));
            }
            byte[] challenge = server;
            if (lm.Length == 24 && lm.Skip(8).All(b => b == 0))
                challenge = MD5.Create().ComputeHash(server.Concat(lm.Take(8)).ToArray()).Take(8).ToArray();
            return nt.Length == 24 && Des(hash, challenge).SequenceEqual(nt);
        }

        // The 16-byte hash, padded to 21, as three DES keys each encrypting the challenge.
        private static byte[] Des(byte[] hash, byte[] challenge)
        {
            byte[] keys = hash.Concat(new byte[5]).ToArray();
            var result = new List<byte>();
            for (int k = 0; k < 3; k++)
            {
                byte[] seven = keys.Skip(k * 7).Take(7).ToArray();
                var key = new byte[8];
                key[0] = seven[0];
                for (int i = 1; i < 7; i++)
                    key[i] = (byte)((seven[i - 1] << (8 - i)) | (seven[i] >> i));
                key[7] = (byte)(seven[6] << 1);
                using (var des = DES.Create())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    result.AddRange(des.CreateEncryptor(key, null).TransformFinalBlock(challenge, 0, 8));
                }
            }
            return result.ToArray();
        }

        // MD4 (RFC 1320), for the NT hash of a password.
        private static byte[] Md4(byte[] input)
        {
            long bits = input.LongLength * 8;
            var data = input.Concat(new byte[] { 0x80 }).ToList();
            while (data.Count % 64 != 56)
                data.Add(0);
            data.AddRange(BitConverter.GetBytes(bits));
            uint a = 0x67452301, b = 0xefcdab89, c = 0x98badcfe, d = 0x10325476;
            Func<uint, int, uint> rol = (x, s) => (x << s) | (x >> (32 - s));
            for (int block = 0; block < data.Count; block += 64)
            {
                var x = new uint[16];
                for (int i = 0; i < 16; i++)
                    x[i] = BitConverter.ToUInt32(data.Skip(block + i * 4).Take(4).ToArray(), 0);
                uint aa = a, bb = b, cc = c, dd = d;
                int[] s1 = { 3, 7, 11, 19 }, s2 = { 3, 5, 9, 13 }, s3 = { 3, 9, 11, 15 };
                int[] order3 = { 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 };
                for (int i = 0; i < 16; i++)
                {
                    uint f = (b & c) | (~b & d), t = rol(a + f + x[i], s1[i % 4]);
                    a = d; d = c; c = b; b = t;
                }
                for (int i = 0; i < 16; i++)
                {
                    uint g = (b & c) | (b & d) | (c & d), t = rol(a + g + x[(i % 4) * 4 + i / 4] + 0x5a827999, s2[i % 4]);
                    a = d; d = c; c = b; b = t;
                }
                for (int i = 0; i < 16; i++)
                {
                    uint h = b ^ c ^ d, t = rol(a + h + x[order3[i]] + 0x6ed9eba1, s3[i % 4]);
                    a = d; d = c; c = b; b = t;
                }
                a += aa; b += bb; c += cc; d += dd;
            }
            return new[] { a, b, c, d }.SelectMany(BitConverter.GetBytes).ToArray();
        }
    }
}
