/*
 * Parses a semicolon-separated connection string into user, password, engine and database file
 * parts, and builds a second connection string in UserID/Password/servername form from them. The
 * constructor resets the parts to empty, keeps the raw string in QbConnString and then parses;
 * IsValid turns true only when parsing finishes.
 */
using ManagedCommon.Utils.Tracing;
using System;
using System.Linq;

namespace TaskQueue.DataAccess
{
    public class DbConnectionData
    {
        public string Uid { get; set; }
        public string Password { get; set; }
        public string FileName { get; set; }
        public string DataEngine { get; set; }
        public string SybaseConnection { get; set; }
        public string QbConnString { get; set; }
        public bool IsValid { get; set; }

        public DbConnectionData(String dbConnectionString, bool callFromQb)
        {
            this.IsValid = false;

            this.FileName = this.DataEngine = this.Password = this.Uid = String.Empty;
            this.QbConnString = dbConnectionString;

            ProcessConnection(dbConnectionString, callFromQb);
        }

        /// <summary>
        /// Example: UID=dba;PWD=pw;ENG="srv";DBF=a.db with callFromQb false gives
        /// UserID=dba;Password=pw;servername=srv;DatabaseFile=a.db; and with callFromQb true the
        /// DatabaseFile part is left out.
        /// </summary>
        private void ProcessConnection(string con, bool callFromQb)
        {
            // Keys are matched by a case-insensitive substring, so "XUID=" also matches UID=. All
            // the text after the first '=' is kept. A null con throws here.
            String[] parseCon = con.Split(';');
            String doubleQuote = '"'.ToString();
            foreach (string str in parseCon)
            {
                // Branches are tried in order, so a segment holding both UID= and PWD= sets only
                // Uid; when a key repeats, the last matching segment wins.
                if (str.ToUpper().Contains("UID="))
                {
                    this.Uid = str.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
                else if (str.ToUpper().Contains("PWD="))
                {
                    this.Password = str.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
                else if (str.ToUpper().Contains("ENG=") || (str.ToUpper().Contains("SERVERNAME")))
                {
                    this.DataEngine = str.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
                else if (str.ToUpper().Contains("DBF="))
                {
                    this.FileName = str.Split(new[] { '=' }, 2)[1].Replace(doubleQuote, "");
                }
            }
            if (callFromQb)
                this.SybaseConnection = string.Format("UserID={0};Password={1};servername={2}",
                                                    this.Uid, this.Password, this.DataEngine);
            else
                this.SybaseConnection = string.Format("UserID={0};Password={1};servername={2};DatabaseFile={3};",
                                        this.Uid, this.Password, this.DataEngine, this.FileName);
            this.IsValid = true;
        }
    }
}
