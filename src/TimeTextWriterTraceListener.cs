using System;
using System.Diagnostics;

namespace DraveBex.iCloudProcess
{
	class TimeTextWriterTraceListener : TextWriterTraceListener
	{
		public TimeTextWriterTraceListener(string fileName)
			: base(fileName)
		{ }

		/// <summary>
		/// With the DateTime option set, each line is prefixed with the local time; write errors
		/// are swallowed so logging never breaks the caller.
		/// </summary>
		public override void WriteLine(string message)
		{
			try
			{
				if ((this.TraceOutputOptions & System.Diagnostics.TraceOptions.DateTime) == System.Diagnostics.TraceOptions.DateTime)
				{
					base.Write(DateTime.Now.ToString());
					base.Write(" ");
				}
				base.WriteLine(message);
			}
			catch (Exception)
			{
				
			}
		}
	}
}
