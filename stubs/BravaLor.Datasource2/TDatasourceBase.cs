// Stand-in of the host's datasource framework: only the members that the AFAS datasource calls,
// and Import, which runs a datasource the way the host does. It is not the host itself.
using System;
using System.Collections.Generic;

namespace BravaLor.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        Integer,
        String,
        TelePhone
    }

    public enum TDatasourceLogLevelEnum
    {
        Debug,
        Warning,
        Error
    }

    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
    }

    public abstract class TDatasourceBase
    {
        /// <summary>
        /// Raised by FireLogEvent; the host subscribes to it.
        /// </summary>
        public event Action<TDatasourceLogLevelEnum, string> LogEvent;

        /// <summary>
        /// Set by the host; empty until then.
        /// </summary>
        public string IntegrationGuid { get; set; } = "";

        /// <summary>
        /// Set by the datasource when the import failed.
        /// </summary>
        public bool Failed { get; protected set; }

        /// <summary>
        /// The fields the datasource declared, in the order it added them.
        /// </summary>
        public List<TDatasourceField> Fields { get; } = new List<TDatasourceField>();

        /// <summary>
        /// Does what the host does with a datasource: initializes it with the settings, lets it
        /// declare its fields, then asks for rows from index 0 for as long as it returns true.
        /// </summary>
        public List<string[]> Import(string aJsonDatasourceSettings, bool aFullImport, int aRequestSize)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
            List<string[]> rows = new List<string[]>();
            int index = 0;
            while (AddDatasourceRows(ref index, aRequestSize, null, rows))
            {
            }
            return rows;
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        protected void AddDatasourceField(TDatasourceField aField)
        {
            Fields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            LogEvent?.Invoke(aLevel, aMessage);
        }
    }
}
