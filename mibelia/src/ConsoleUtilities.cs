using System;
using System.Collections.Generic;

namespace mibelia {
	/// <summary>
	/// Signature of the event raised when the serial manager changes.
	/// </summary>
	public delegate void SerManagerChangedEventHandler(object sender, EventArgs e);



	/// <summary>
	/// Callback that appends a line to the log.
	/// </summary>
	public delegate void appendToLogFunc(String log);

	/// <summary>
	/// delegate function for a command
	/// </summary>
	public delegate void processCommandDelegate(String command);

	/// <summary>
	/// delegate function for getting answers after processing a command
	/// </summary>
	public delegate List<Tuple<String, String>> getAnswersDelegate();

	public enum BalloonTipIcon {
		None,
		Info,
		Warning,
		Error
	}
}
