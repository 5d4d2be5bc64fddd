using System.IO.Ports;


namespace SMSService
{
	/// <summary>
	/// Serial settings; stop bits and parity are kept as ints set through SetStopBits and
	/// SetParity.
	/// </summary>
	public class COMPort
	{
		private int stopBits;
		private string portName;
		private int baudRate;
		private int dataBits;
		private int parity;

		public string PortName
		{
			get { return portName; }
			set { portName = value; }
		}

		public int BaudRate
		{
			get { return baudRate; }
			set { baudRate = value; }
		}

		public int DataBits
		{
			get { return dataBits; }
			set { dataBits = value; }
		}
	
		public void GetStopBits(ref System.IO.Ports.StopBits stopBits)
		{
 			// 0 None, 1 One, 2 Two, 3 OnePointFive; other values match no case and leave stopBits as it is.
 			switch(this.stopBits)
			{
 				case 0: stopBits = System.IO.Ports.StopBits.None; break;
				case 1: stopBits = System.IO.Ports.StopBits.One; break;
				case 2: stopBits = System.IO.Ports.StopBits.Two; break;
				case 3: stopBits = System.IO.Ports.StopBits.OnePointFive; break;
			}
		}

		public void SetStopBits(int stopBits)
		{
			this.stopBits = stopBits;
		}

		public void GetParity(ref System.IO.Ports.Parity parity)
		{
			// 0 None, 1 Odd, 2 Even, 3 Mark, 4 Space; values outside 0 to 4 match no case and leave parity as it is.
			switch(this.parity)
			{
				case 0 : parity = System.IO.Ports.Parity.None; break;
				case 1 : parity = System.IO.Ports.Parity.Odd; break;
				case 2 : parity = System.IO.Ports.Parity.Even; break;
				case 3 : parity = System.IO.Ports.Parity.Mark; break;
				case 4 : parity = System.IO.Ports.Parity.Space; break;
			}
		}

		public void SetParity(int parity)
		{
			this.parity = parity;
		}
	}
}
