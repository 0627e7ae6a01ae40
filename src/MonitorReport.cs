/*
 * Pairs a report type with its list of snapshots so ReportingManager can serialize both as one
 * JSON object.
 */
using System.Collections.Generic;
using NLog;

namespace Sellano.vMonitor
{
	class MonitorReport
	{
		public string type;
		public List<object> endpoints;

		private static Logger logger = LogManager.GetCurrentClassLogger();
		public MonitorReport(string typeIn, List<object> endpointsIn)
		{
			logger.Trace("Starting monitor report...");
			this.type = typeIn;
			this.endpoints = endpointsIn;
		}
	}
}
