/*
 * Keeps a small persistent key/value cache in one DataTable with Key, Time and Data columns. Save
 * upserts a row by key, stamps it with the current time and persists the table. Get returns the
 * data only while the row is younger than TtlHour, and null otherwise.
 */
using System;
using System.Data;
using System.Linq;
using Sellano.Common;

namespace Sellano.vMonitor {
    internal class CacheStore : LocalStoreBase {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Entries expire 168 hours after their last Save; an expired row is not removed, Get just
        /// stops returning it.
        /// </summary>
        private const double TtlHour = 168; // 7 days
        private static readonly string[] ColNames = {"Key", "Time", "Data"};
        private static readonly Type[] ColTypes = {typeof (string), typeof (DateTime), typeof (string)};
        
        private const string ColKey = "Key";
        private const string ColData = "Data";
        private const string ColTime = "Time";
        
        private DataTable _cacheTable;

        public CacheStore () : base("cache.dat", false, true) {}

        protected override void InitStructure () {
            _cacheTable = UpdateTableStructure ("CacheData", ColNames, ColTypes, new[] { ColKey });
        }

        /// <summary>
        /// Doubles single quotes so the key stays one string literal in the Select filter, e.g.
        /// O'Brien becomes O''Brien; a null key formats as an empty literal.
        /// </summary>
        private static string EscapeFilterValue (string value) {
            return value == null ? null : value.Replace("'", "''");
        }

        public void Save (string key, string data) {
            logger.Trace("{0} started. Parameters: key: ({1}), data: ({2})", LogHelper.LogMethod(), key, data);
            DataRow row;

            var rows = _cacheTable.Select(string.Format("{0}='{1}'", ColKey, EscapeFilterValue(key)));
            if (rows.Count() > 0) {
                row = rows[0];
            } else {
                row = _cacheTable.NewRow();
                row[ColKey] = key;
                _cacheTable.Rows.Add(row);
            }
            row[ColData] = data;
            // Every Save refreshes Time, so rewriting a key restarts its expiry window.
            row[ColTime] = DateTime.Now;
            Persist();
        }

        public string Get (string key) {
            logger.Trace("{0} started. Parameters: key: ({1})", LogHelper.LogMethod(), key);
            var rows = _cacheTable.Select(string.Format("{0}='{1}'", ColKey, EscapeFilterValue(key)));
            if (rows.Count() > 0) {
                if (((DateTime)rows[0][ColTime]).AddHours(TtlHour) > DateTime.Now) {
                    return (string)rows[0][ColData];
                }
            }
            return null;
        }
    }
}
