// Part of the Sap.Data.SQLAnywhere replacement: the Entity Framework 4 provider services. The
// provider manifest names the store types of the model's SSDL, and SASqlGenerator writes
// PostgreSQL for the query, insert, update and delete command trees that this code's LINQ gives.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Common.CommandTrees;
using System.Data.Metadata.Edm;
using System.IO;
using System.Linq;
using System.Xml;

namespace Sap.Data.SQLAnywhere
{
    /// <summary>
    /// Runs SASqlGenerator over each command tree and keeps the SQL in a prototype SACommand. The
    /// prototype holds one typed, null-valued parameter per tree parameter, plus the constant
    /// parameters the generator collected. SACommandDefinition copies that prototype into a new
    /// command on each call. SAProviderManifest reads its store types from the embedded XML and
    /// maps EDM and store types both ways.
    /// </summary>
    public sealed class SAProviderServices : DbProviderServices
    {
        public static readonly SAProviderServices Instance = new SAProviderServices();

        /// <summary>
        /// The connection is not consulted, so every connection gets this one token.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return SAProviderManifest.Token;
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new SAProviderManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            SASqlGenerator generator = new SASqlGenerator();
            string sql = generator.Generate(commandTree);
            SACommand prototype = new SACommand { CommandText = sql };
            foreach (KeyValuePair<string, TypeUsage> parameter in commandTree.Parameters)
                prototype.Parameters.Add(new SAParameter(parameter.Key, null) { DbType = ToDbType(parameter.Value) });
            foreach (SAParameter parameter in generator.ValueParameters)
                prototype.Parameters.Add(parameter);
            return new SACommandDefinition(prototype);
        }

        internal static DbType ToDbType(TypeUsage type)
        {
            switch (((PrimitiveType)type.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Boolean: return DbType.Boolean;
                case PrimitiveTypeKind.Byte: return DbType.Int16;
                case PrimitiveTypeKind.Int16: return DbType.Int16;
                case PrimitiveTypeKind.Int32: return DbType.Int32;
                case PrimitiveTypeKind.Int64: return DbType.Int64;
                case PrimitiveTypeKind.DateTime: return DbType.DateTime;
                case PrimitiveTypeKind.Decimal: return DbType.Decimal;
                case PrimitiveTypeKind.Double: return DbType.Double;
                case PrimitiveTypeKind.Guid: return DbType.Guid;
                default: return DbType.String;
            }
        }
    }

    internal sealed class SACommandDefinition : DbCommandDefinition
    {
        private readonly SACommand prototype;

        internal SACommandDefinition(SACommand prototype)
        {
            this.prototype = prototype;
        }

        public override DbCommand CreateCommand()
        {
            SACommand command = new SACommand { CommandText = prototype.CommandText };
            foreach (SAParameter p in prototype.Parameters)
                command.Parameters.Add(new SAParameter(p.ParameterName, p.Value) { DbType = p.DbType });
            return command;
        }
    }

    internal sealed class SAProviderManifest : DbXmlEnabledProviderManifest
    {
        internal const string Token = "PostgreSQL";

        /// <summary>
        /// Only seven store types are listed. SQL Anywhere also has types such as numeric, double
        /// and uniqueidentifier, which are absent here, so GetStoreType throws for Decimal, Double
        /// and Guid.
        /// </summary>
        private const string ManifestXml =
            "<ProviderManifest Namespace=\"SQLAnywhere\" xmlns=\"http://schemas.microsoft.com/ado/2006/04/edm/providermanifest\"><Types>" +
            "<Type Name=\"bigint\" PrimitiveTypeKind=\"Int64\" />" +
            "<Type Name=\"integer\" PrimitiveTypeKind=\"Int32\" />" +
            "<Type Name=\"smallint\" PrimitiveTypeKind=\"Int16\" />" +
            "<Type Name=\"bit\" PrimitiveTypeKind=\"Boolean\" />" +
            "<Type Name=\"timestamp\" PrimitiveTypeKind=\"DateTime\"><FacetDescriptions><Precision DefaultValue=\"6\" Constant=\"true\" /></FacetDescriptions></Type>" +
            "<Type Name=\"varchar\" PrimitiveTypeKind=\"String\"><FacetDescriptions>" +
            "<MaxLength Minimum=\"1\" Maximum=\"32767\" DefaultValue=\"32767\" Constant=\"false\" />" +
            "<Unicode DefaultValue=\"false\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" />" +
            "</FacetDescriptions></Type>" +
            "<Type Name=\"long varchar\" PrimitiveTypeKind=\"String\"><FacetDescriptions>" +
            "<MaxLength DefaultValue=\"2147483647\" Constant=\"true\" />" +
            "<Unicode DefaultValue=\"false\" Constant=\"true\" /><FixedLength DefaultValue=\"false\" Constant=\"true\" />" +
            "</FacetDescriptions></Type>" +
            "</Types><Functions /></ProviderManifest>";

        internal SAProviderManifest() : base(XmlReader.Create(new StringReader(ManifestXml)))
        {
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            PrimitiveType edm = PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind);
            switch (edm.PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.String:
                    Facet maxLength;
                    if (storeType.EdmType.Name == "varchar" && storeType.Facets.TryGetValue("MaxLength", false, out maxLength) && maxLength.Value is int)
                        return TypeUsage.CreateStringTypeUsage(edm, false, false, (int)maxLength.Value);
                    return TypeUsage.CreateStringTypeUsage(edm, false, false);
                case PrimitiveTypeKind.DateTime:
                    return TypeUsage.CreateDateTimeTypeUsage(edm, null);
                default:
                    return TypeUsage.CreateDefaultTypeUsage(edm);
            }
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            string name;
            switch (((PrimitiveType)edmType.EdmType).PrimitiveTypeKind)
            {
                case PrimitiveTypeKind.Int64: name = "bigint"; break;
                case PrimitiveTypeKind.Int32: name = "integer"; break;
                case PrimitiveTypeKind.Int16: case PrimitiveTypeKind.Byte: name = "smallint"; break;
                case PrimitiveTypeKind.Boolean: name = "bit"; break;
                case PrimitiveTypeKind.DateTime: name = "timestamp"; break;
                case PrimitiveTypeKind.String: name = "long varchar"; break;
                default: throw new NotSupportedException("No store type for " + edmType.EdmType.Name);
            }
            return TypeUsage.CreateDefaultTypeUsage(GetStoreTypes().First(t => t.Name == name));
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            throw new NotSupportedException(informationType);
        }
    }
}
