// Part of the Sap.Data.SQLAnywhere replacement: SQL Anywhere lets a reader stay open while other
// commands run on the same connection, PostgreSQL does not; so every result is read in full and
// handed back from memory. Typed getters convert, as SQL Anywhere's do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Sap.Data.SQLAnywhere
{
    /// <summary>
    /// The constructor drains and disposes the source reader, copying each result set's column
    /// names, field types and rows into memory. After that, Read, NextResult and every getter only
    /// index those lists. Most typed getters pass the stored value through Convert, so the stored
    /// value need not be of the exact type asked for.
    /// </summary>
    internal sealed class SADataReader : DbDataReader
    {
        private sealed class ResultSet
        {
            public string[] Names;
            public Type[] Types;
            public List<object[]> Rows = new List<object[]>();
        }

        private readonly List<ResultSet> results = new List<ResultSet>();
        private readonly int recordsAffected;
        private int resultIndex;
        private int rowIndex = -1;
        private bool closed;

        internal SADataReader(DbDataReader source)
        {
            using (source)
            {
                do
                {
                    ResultSet set = new ResultSet { Names = new string[source.FieldCount], Types = new Type[source.FieldCount] };
                    for (int i = 0; i < source.FieldCount; i++)
                    {
                        set.Names[i] = source.GetName(i);
                        set.Types[i] = source.GetFieldType(i);
                    }
                    while (source.Read())
                    {
                        object[] row = new object[source.FieldCount];
                        source.GetValues(row);
                        set.Rows.Add(row);
                    }
                    results.Add(set);
                } while (source.NextResult());
                recordsAffected = source.RecordsAffected;
            }
        }

        private ResultSet Current { get { return results[resultIndex]; } }

        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int Depth { get { return 0; } }
        public override int FieldCount { get { return Current.Names.Length; } }
        public override bool HasRows { get { return Current.Rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return recordsAffected; } }

        public override bool Read() { return ++rowIndex < Current.Rows.Count; }

        public override bool NextResult()
        {
            if (resultIndex + 1 >= results.Count)
                return false;
            resultIndex++;
            rowIndex = -1;
            return true;
        }

        public override void Close() { closed = true; }
        public override string GetName(int ordinal) { return Current.Names[ordinal]; }
        /// <summary>
        /// A name that matches no column (compared case-insensitively) gives -1 here. ADO.NET's
        /// DbDataReader contract has GetOrdinal throw IndexOutOfRangeException instead.
        /// </summary>
        public override int GetOrdinal(string name) { return Array.FindIndex(Current.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)); }
        public override Type GetFieldType(int ordinal) { return Current.Types[ordinal]; }
        public override string GetDataTypeName(int ordinal) { return GetFieldType(ordinal).Name; }
        public override object GetValue(int ordinal) { return Current.Rows[rowIndex][ordinal]; }
        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) is DBNull; }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            Array.Copy(Current.Rows[rowIndex], values, count);
            return count;
        }

        public override bool GetBoolean(int ordinal) { return Convert.ToBoolean(GetValue(ordinal)); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return Convert.ToDateTime(GetValue(ordinal)); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return Convert.ToString(GetValue(ordinal)); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            throw new NotSupportedException();
        }
    }
}
