/*
 * Holds the connection string and entity metadata for database access, built from a parsed
 * DbConnectionData; neither is set when that data is not valid.
 */
using ManagedCommon.Utils.Tracing;
using PTQModel;
using System;
using System.Data.EntityClient;
using System.Data.Metadata.Edm;
using System.Reflection;

namespace TaskQueue.DataAccess
{
    public class TQDataAccessLayer
    {
        public TQEntities Context { get; set; }
        public String Connection { get; set; }

        public MetadataWorkspace workspace { get; set; }
        public TQDataAccessLayer(DbConnectionData connData)
        {
            try
            {
                if (connData.IsValid)
                {
                    string poolingFalse = ";Pooling=false";

                    this.Connection = string.Format("{0}{1}", connData.QbConnString, poolingFalse);

                    this.workspace = new MetadataWorkspace(new string[] { @"res://TaskQueue/" },new Assembly[] { Assembly.GetExecutingAssembly() } );
                }
            }
            catch (Exception wErr)
            {
                ManagedCommon.Utils.Tracing.TraceMessage.Error(wErr.ToString());
                throw wErr;
            }
        }
        /// <summary>
        /// Replaces only Connection, appending the same no-pooling suffix; it does not check
        /// IsValid and leaves workspace as first built.
        /// </summary>
        public void ChangeConnection(DbConnectionData connData)
        {
            string poolingFalse = ";Pooling=false";

            this.Connection = string.Format("{0}{1}", connData.QbConnString, poolingFalse);
        }
    }
}
