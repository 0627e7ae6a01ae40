// Stands in for the maker's Sellano.Common library (a DataSet kept in one file under StoreHome).
using System;
using System.Data;
using System.IO;
using System.Linq;
using NLog;

namespace Sellano.Common
{
    public abstract class LocalStoreBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static string StoreHome =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sellano");

        protected DataSet DataSet { get; private set; }

        // The full path of the store's file.
        public string FileName { get; private set; }

        protected LocalStoreBase(string fileName) : this(fileName, false, false) { }

        protected LocalStoreBase(string fileName, bool createOnly) : this(fileName, createOnly, false) { }

        // createOnly: start empty; recreateOnError: a file that can't be read starts empty instead of throwing.
        protected LocalStoreBase(string fileName, bool createOnly, bool recreateOnError)
        {
            FileName = Path.Combine(StoreHome, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            DataSet = new DataSet("LocalStore");
            if (!createOnly && File.Exists(FileName))
            {
                try
                {
                    DataSet.ReadXml(FileName, XmlReadMode.ReadSchema);
                }
                catch (Exception ex)
                {
                    if (!recreateOnError) throw;
                    logger.Warn(ex, "Store {0} can't be read; starting empty.", FileName);
                    DataSet = new DataSet("LocalStore");
                }
            }
            InitStructure();
        }

        protected abstract void InitStructure();

        // Gets or creates the table, adds missing columns and sets the primary key.
        protected DataTable UpdateTableStructure(string name, string[] cols, Type[] types, string[] keys)
        {
            var table = DataSet.Tables[name] ?? DataSet.Tables.Add(name);
            for (int i = 0; i < cols.Length; i++)
            {
                if (!table.Columns.Contains(cols[i])) table.Columns.Add(cols[i], types[i]);
            }
            table.PrimaryKey = keys.Select(k => table.Columns[k]).ToArray();
            return table;
        }

        public void Persist()
        {
            lock (this)
            {
                DataSet.WriteXml(FileName, XmlWriteMode.WriteSchema);
            }
        }
    }
}
