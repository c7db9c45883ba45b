/*
 * Gives the view-state page its configuration, gzip helpers and database access. Two app settings
 * choose compression and storage mode. Compress and Decompress are inverse byte transforms around
 * the base64 state. AddViewState stores a state row for the current session and returns the key
 * the page sends out. GetViewState reads that row back, and ValidateKey checks a key's address and
 * path against the request first.
 */
using System;
using System.Linq;
using System.Web;
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using System.IO;
using System.IO.Compression;

namespace PeldaVel.Biz.UI.ViewStateEliminator
{
    public static class Util
    {
        /// <summary>
        /// A blank setting means false; other text goes to bool.Parse, which accepts "true" or
        /// "false" in any case and throws FormatException on anything else.
        /// </summary>
        public static bool UseCompression()
        {
            bool r = false;

            string compress = ConfigurationManager.AppSettings["viewstateelimintorcompress"];

            if (compress.Trim().Length > 0)
                r = bool.Parse(compress);

            return r;
        }

        /// <summary>
        /// Returns the raw setting; callers lower-case it and compare with "session" or "database".
        /// </summary>
        public static string GetMode()
        {
            return ConfigurationManager.AppSettings["viewstateelimintormode"];
        }

        public static byte[] Compress(byte[] data)
        {
            MemoryStream memo = new MemoryStream();

            // The true argument leaves memo open, so Close can write the gzip footer and
            // memo.ToArray still returns the whole stream.
            GZipStream gzip = new GZipStream(memo,CompressionMode.Compress,true);

            gzip.Write(data,0,data.Length);

            gzip.Close();

            return memo.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            MemoryStream memo = new MemoryStream();
            
            memo.Write(data,0,data.Length);
            // Rewinds so the gzip stream reads the copied data from the start.
            memo.Position = 0;
            
            GZipStream gzip = new GZipStream(memo,CompressionMode.Decompress,true);
            
            MemoryStream ms = new MemoryStream();
            // Reads in 64-byte chunks until Read returns 0; 150 output bytes come as 64, 64, 22,
            // then 0.
            byte[] buffer = new byte[64];
            int readCount = -1;
            
            readCount = gzip.Read(buffer, 0, buffer.Length);

            while (readCount > 0)
            {
                ms.Write(buffer, 0, readCount);
                readCount = gzip.Read(buffer, 0, buffer.Length);
            }
            
            gzip.Close();

            return ms.ToArray();
        }
        
        public static string GetViewState(string ip, string url, DateTime timestamp)
        {
            // Uses the default database named in configuration. Only the session that saved the
            // state gets it back.
            Database mydatabase = DatabaseFactory.CreateDatabase();
            DbCommand cmd = mydatabase.GetStoredProcCommand("ViewStateSource_GET");
            mydatabase.AddInParameter(cmd, "session", DbType.String, HttpContext.Current.Session.SessionID);
            mydatabase.AddInParameter(cmd, "ip", DbType.String, ip);
            mydatabase.AddInParameter(cmd, "url", DbType.String, url);
            mydatabase.AddInParameter(cmd, "timestamp", DbType.DateTime, timestamp);

            // The single value returned by the procedure is cast to string.
            return (string)mydatabase.ExecuteScalar(cmd);
        }


        /// <summary>
        /// The row is keyed by the current session ID together with address, path and timestamp.
        /// </summary>
        public static string AddViewState(string ip, string url, DateTime timestamp, string viewstate)
        {
            Database mydatabase = DatabaseFactory.CreateDatabase();
            DbCommand cmd = mydatabase.GetStoredProcCommand("ViewStateSource_ADD");
            mydatabase.AddInParameter(cmd, "session", DbType.String, HttpContext.Current.Session.SessionID);
            mydatabase.AddInParameter(cmd, "ip", DbType.String, ip);
            mydatabase.AddInParameter(cmd, "url", DbType.String, url);
            mydatabase.AddInParameter(cmd, "timestamp", DbType.DateTime, timestamp);
            mydatabase.AddInParameter(cmd, "viewstate", DbType.String, viewstate);

            mydatabase.ExecuteNonQuery(cmd);

            // The timestamp keeps its ticks, as in session mode, and is parsed back on load.
            return ip + '@' + url + '@' + timestamp.ToString("o");

        }


        public static bool ValidateKey(HttpContext context, string ip, string url)
        {
            bool r = false;

            // The address must match exactly, with case counted; any mismatch leaves the result
            // false.
            if (context.Request.UserHostAddress.Equals(ip))
            {
                // The page's path, as on save, compared ignoring case.
                string requestUrl = context.Request.FilePath;

                if (requestUrl.ToLower().Equals(url.ToLower()))
                {
                    r = true;
                }
                
            }
            return r;
        }

    }
}
