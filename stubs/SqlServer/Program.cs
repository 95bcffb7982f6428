// Stand-in for SQL Server: a small TDS server on 127.0.0.1 that keeps databases, logins and each database's
// users in memory, and runs just the statements of the web application's App_Data/DB_SCRIPT/DB_SCRIPT.sql.
// Usage: SqlServer PORT ADMIN_LOGIN ADMIN_PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs.SqlServer
{
    public class Program
    {
        #region Fields

        private const string Name = @"\[?(?<{0}>\w+)\]?";

        private static readonly Regex Statement = new Regex(@"\G\s*(?:" + string.Join("|",
            @"CREATE\s+DATABASE\s+" + string.Format(Name, "database"),
            @"IF\s+NOT\s+EXISTS\s*\(\s*SELECT\s+[^)]*\bFROM\s+sys\.server_principals\s+WHERE\s+name\s*=\s*'(?<exists>[^']*)'\s*\)",
            @"CREATE\s+LOGIN\s+" + string.Format(Name, "login") + @"\s+WITH\s+PASSWORD\s*=\s*'(?<password>[^']*)'(?:\s*,\s*CHECK_POLICY\s*=\s*(?:ON|OFF))?",
            @"USE\s+" + string.Format(Name, "use"),
            @"CREATE\s+USER\s+" + string.Format(Name, "user") + @"\s+FOR\s+LOGIN\s+" + string.Format(Name, "for")) + @")\s*;?",
            RegexOptions.IgnoreCase);

        private static readonly Dictionary<string, string> logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Each database's users, each with its login.
        private static readonly Dictionary<string, Dictionary<string, string>> databases = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        private static string admin;

        #endregion

        public static void Main(string[] args)
        {
            admin = args[1];
            logins[admin] = args[2];
            databases["master"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)).Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                string database = null;
                byte type;
                byte[] message;
                while ((message = Read(stream, out type)) != null)
                {
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter writer = new BinaryWriter(reply);
                    bool failed = false;
                    try
                    {
                        // This lock runs one request at a time across all connections, while SQL
                        // Server serves its sessions concurrently.
                        lock (databases)
                        {
                            if (type == 0x12)
                                // PRELOGIN: VERSION, ENCRYPTION not supported, and no MARS.
                                writer.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 10, 0, 0, 0, 0, 0, 2, 0 });
                            else if (type == 0x10)
                            {
                                database = Login(message);
                                Token(writer, 0xE3, w => { w.Write((byte)1); BVarChar(w, database); BVarChar(w, "master"); });
                                Token(writer, 0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(w, "SqlServer"); w.Write(0); });
                                Done(writer, 0);
                            }
                            else if (type == 0x01)
                            {
                                int headers = BitConverter.ToInt32(message, 0);
                                Run(Encoding.Unicode.GetString(message, headers, message.Length - headers), ref database);
                                Done(writer, 0);
                            }
                            else
                                throw new SqlError(102, "Incorrect syntax near 'packet type " + type + "'.");
                        }
                    }
                    catch (SqlError error)
                    {
                        Token(writer, 0xAA, w =>
                        {
                            w.Write(error.Number);
                            w.Write((byte)1);
                            w.Write(error.Class);
                            w.Write((ushort)error.Message.Length);
                            w.Write(Encoding.Unicode.GetBytes(error.Message));
                            BVarChar(w, "SqlServer");
                            BVarChar(w, "");
                            w.Write(1);
                        });
                        Done(writer, 2);
                        failed = type == 0x10;
                    }
                    Send(stream, reply.ToArray());
                    // The server closes a connection whose login failed.
                    if (failed)
                        return;
                }
            }
        }

        #region Statements

        private static string Login(byte[] login7)
        {
            string user = Encoding.Unicode.GetString(Field(login7, 40));
            byte[] password = Field(login7, 44);
            for (int i = 0; i < password.Length; i++)
            {
                // Each byte of the password is stored with its nibbles swapped, then XORed with 0xA5.
                int b = password[i] ^ 0xA5;
                password[i] = (byte)(b >> 4 | b << 4);
            }
            string database = Encoding.Unicode.GetString(Field(login7, 68));
            string known;
            if (!logins.TryGetValue(user, out known) || known != Encoding.Unicode.GetString(password))
                throw new SqlError(18456, "Login failed for user '" + user + "'.", 14);
            // An empty database name in the login opens master here, while SQL Server opens the
            // login's default database.
            if (database == "")
                return "master";
            if (!databases.ContainsKey(database) || !string.Equals(user, admin, StringComparison.OrdinalIgnoreCase) && !databases[database].ContainsValue(user))
                throw new SqlError(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.", 11);
            return database;
        }

        /// <summary>
        /// Statements run without any check of the session login's permissions, while SQL Server
        /// requires, for example, CREATE DATABASE or ALTER ANY LOGIN permission. Any statement that
        /// Statement does not match fails with error 102, even where SQL Server would run it.
        /// </summary>
        private static void Run(string batch, ref string database)
        {
            batch = batch.TrimEnd();
            bool skip = false;
            for (int at = 0; at < batch.Length;)
            {
                Match m = Statement.Match(batch, at);
                if (!m.Success)
                    throw new SqlError(102, "Incorrect syntax near '" + Regex.Match(batch.Substring(at), @"\S+").Value + "'.");
                at += m.Length;
                string name;
                if (skip)
                    skip = false;
                else if (m.Groups["exists"].Success)
                    skip = logins.ContainsKey(m.Groups["exists"].Value);
                else if (Named(m, "database", out name))
                {
                    if (databases.ContainsKey(name))
                        throw new SqlError(1801, "Database '" + name + "' already exists. Choose a different database name.");
                    databases[name] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (Named(m, "login", out name))
                {
                    if (logins.ContainsKey(name))
                        throw new SqlError(15025, "The server principal '" + name + "' already exists.");
                    logins[name] = m.Groups["password"].Value;
                }
                else if (Named(m, "use", out name))
                {
                    if (!databases.ContainsKey(name))
                        throw new SqlError(911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.");
                    database = name;
                }
                else if (Named(m, "user", out name))
                {
                    string login = m.Groups["for"].Value;
                    if (!logins.ContainsKey(login))
                        throw new SqlError(15007, "'" + login + "' is not a valid login or you do not have permission.");
                    if (databases[database].ContainsKey(name))
                        throw new SqlError(15023, "User, group, or role '" + name + "' already exists in the current database.");
                    databases[database][name] = login;
                }
            }
        }

        private static bool Named(Match m, string group, out string name)
        {
            name = m.Groups[group].Value;
            return m.Groups[group].Success;
        }

        #endregion

        #region TDS

        private static byte[] Read(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                    return null;
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        /// <summary>
        /// The whole reply goes out as one packet with its end-of-message status set, while SQL
        /// Server splits replies at the negotiated packet size.
        /// </summary>
        private static void Send(Stream stream, byte[] payload)
        {
            int length = payload.Length + 8;
            stream.Write(new byte[] { 4, 1, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, 0, 8);
            stream.Write(payload, 0, payload.Length);
        }

        private static byte[] Field(byte[] login7, int at)
        {
            byte[] field = new byte[BitConverter.ToUInt16(login7, at + 2) * 2];
            Array.Copy(login7, BitConverter.ToUInt16(login7, at), field, 0, field.Length);
            return field;
        }

        private static void Token(BinaryWriter writer, byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            writer.Write(token);
            writer.Write((ushort)data.Length);
            writer.Write(data.ToArray());
        }

        private static void BVarChar(BinaryWriter writer, string text)
        {
            writer.Write((byte)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void Done(BinaryWriter writer, ushort status)
        {
            writer.Write((byte)0xFD);
            writer.Write(status);
            writer.Write((ushort)0);
            writer.Write(0L);
        }

        #endregion

        private class SqlError : Exception
        {
            public SqlError(int number, string message, byte severity = 16) : base(message)
            {
                this.Number = number;
                this.Class = severity;
            }

            public int Number { get; private set; }

            public byte Class { get; private set; }
        }
    }
}
