using System.Collections;
using Sellano.Codec;

namespace Sellano.vMonitor
{
	public class StatusData
	{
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
				int ret = this._maxNumCalls;
				return ret;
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
				int ret = this._numConnectedCalls;
				return ret;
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
				int ret = this._numAlerting;
				return ret;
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
				int ret = this._numIncoming;
				return ret;
			}
		}
		public ArrayList CallStatusInfo
		{
			
			get
			{
				ArrayList ret = this._callStatusInfo;
				return ret;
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
			this._callStatusInfo = new ArrayList();	
		}
	}
}
