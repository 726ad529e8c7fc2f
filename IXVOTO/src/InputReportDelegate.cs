using System;

namespace IXVOTO
{
	/// <summary>
	/// Item to be called when a data packet arrives
	/// </summary>
	public delegate void InputReportDelegate(Byte[] abData);
}
