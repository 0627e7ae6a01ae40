/*
 * Holds call counters and a list of call status entries, and Clear resets them so the object can
 * be reused.
 */
using System.Collections;
using Sellano.Codec;

namespace Sellano.vMonitor
{
	public class StatusData
	{
		/// <summary>
		/// Neither the constructor nor Clear sets this, so it keeps its last assigned value and
		/// starts at 0.
		/// </summary>
		private int _maxNumCalls;
		private int _numConnectedCalls;
		private int _numAlerting;
		private int _numIncoming;
		private ArrayList _callStatusInfo;


		public int MaxNumCalls
		{
			set
			{
				this._maxNumCalls = value;
			}
			get
			{
				return this._maxNumCalls;
			}
		}

		public int NumConnectedCalls
		{
			set
			{
				this._numConnectedCalls = value;
			}
			get
			{
				return this._numConnectedCalls;
			}
		}
		public int NumAlerting
		{
			set
			{
				this._numAlerting = value;
			}
			get
			{
				return this._numAlerting;
			}
		}
		public int NumIncoming
		{
			set
			{
				this._numIncoming = value;
			}
			get
			{
				return this._numIncoming;
			}
		}
		public ArrayList CallStatusInfo
		{
			
			get
			{
				return this._callStatusInfo;
			}
		}
		public StatusData()
		{
			this._numConnectedCalls = 0;
			this._numAlerting = 0;
			this._numIncoming = 0;
			this._callStatusInfo = new ArrayList();	
		}

		public void Clear()
		{
			this._numConnectedCalls = 0;
			this._numAlerting = 0;
			this._numIncoming = 0;
			// A new ArrayList replaces the old one, so a list taken earlier through CallStatusInfo
			// keeps its old entries.
			this._callStatusInfo = new ArrayList();	
		}
	}
}
