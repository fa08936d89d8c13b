/*
 * Builds the settings used for projector control, serial and network links and the local ports,
 * first by filling every property with built-in defaults and then, when a file name is given, by
 * overriding them line by line from a text configuration file. Each file line goes through every
 * lineBufferTo helper, and only the helper whose keyword is a prefix of the line changes its
 * value; the rest hand back the current value unchanged. The helpers report each parsed value
 * through the injected log delegate, which must therefore be set before anything else runs.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Drawing;
using System.IO;
using System.Management;
using System.Collections.Generic;

namespace mibelia
{
public class MIBELIAConfiguration
{
	// internal use
	private appendToLogFunc _logFunc;

	// ------------------------
	// user interface variables
	// ------------------------
	public int DummyMode { get; set; } // used for debugging only

	// General projector management settings
	public int CommunicationMethod { get; set; } // 0=COM Port, 1=LAN
	/// <summary>
	/// Only stored here; not read anywhere in this class, and the default command lists below are
	/// the same whichever value it holds.
	/// </summary>
	public int NewCyrotixCommandSet { get; set; } // 0=Old Cyrotix Command Set, 1=New Command Set

	// Local network settings
	public string LocalIP { get; set; }
	public int LocalPort { get; set; }
	public int LocalArduinoPort { get; set; }
	public int LocalStatePort { get; set; }
	public int SnakeServerPort { get; set; }

	// Remote network settings
	public string Pin { get; set; }
	public List<string> BeamerSerialPorts { get; set; }
	/// <summary>
	/// Starts as an empty list and is not read from the configuration file.
	/// </summary>
	public List<string> DynamicBeamerSerialPorts { get; set; }
	public List<string> BeamerIPs{ get; set; }
	public int BeamerTCPPort { get; set; }

	// Arduino settings
	public int AVRCommunicationMethod { get; set; }
	/// <summary>
	/// Starts empty; after a file load with AVRCommunicationMethod equal to 2 it becomes the same
	/// list object as AVRPorts, not a copy.
	/// </summary>
	public List<string> DynamicAVRPorts { get; set; }
	public List<string> AVRPorts { get; set; }
	public int AVRPortSpeed { get; set; }
	public int AVRTimeOut { get; set; }

	// Serial port settings
	public int SerialSpeed { get; set; }
	public int SerialTimeout { get; set; }
	public int SerialDataBits { get; set; }
	public Parity SerialParity { get; set; }
	public StopBits SerialStopBits { get; set; }

	// Other network settings
	public int StreamTimeout{ get; set; }

	// Other settings
	public int PowerONDelay { get; set; }
	public int CommandDelay { get; set; }
	/// <summary>
	/// Defaults to a one-element list; an InitializationCommands line in the file replaces the
	/// whole list.
	/// </summary>
	public List<string> InitCommands { get; set; } // Commands sent at program startup, after the connection to the projector has been established

	// Beamer commands (internal use only)
	public List<string> CmdsUSELESS { get; set; }
	public List<string> CmdsPOWERON { get; set; }
	public List<string> CmdsPOWEROFF { get; set; }
	public List<string> CmdsGETPOWERSTATE { get; set; }
	public List<string> CmdsHDMI { get; set; }
	public List<string> CmdsBLANK { get; set; }
	public List<string> CmdsUNBLANK { get; set; }
	public List<string> CmdsGETBLANKSTATE { get; set; }
	public List<string> CmdsIMAGEREAL { get; set; }
	public List<string> CmdsSTATUSREAD { get; set; }
	public List<string> CmdsLAMPMODENORMAL { get; set; }
	public List<string> CmdsLAMPMODEECO { get; set; }
	public List<string> CmdsGETLAMPMODE { get; set; }
	public List<string> Cmds3DON { get; set; }
	public List<string> Cmds3DNVIDIA { get; set; }
	public List<string> Cmds3DOFF { get; set; }
	public List<string> CmdsGETSTEREOMODE { get; set; }
	public List<string> PowerONCommands { get; set; }
	public List<string> CmdsMONOREAL { get; set; }
	public List<string> CmdsMONODYNAMIC { get; set; }
	public List<string> CmdsSTEREOREAL { get; set; }
	public List<string> CmdsSTEREODYNAMIC { get; set; }
	public List<string> CmdsGETIMAGEMODE { get; set; }
	/// <summary>
	/// ErrorCode and the RET_STRING values are set only by setDefaults; no file keyword overrides
	/// them.
	/// </summary>
	public string ErrorCode { get; set; }
	public string RET_STRING_REAL { get; set; }
	public string RET_STRING_DYNAMIC { get; set; }
	public string RET_STRING_3DNVIDIA { get; set; }
	public string RET_STRING_3DOFF { get; set; }

	// =================================================
	// METHODS (USER SIDE)
	// =================================================
	// method for setting the default values for the config object
	private void setDefaults()
	{
		// user-facing config
		DummyMode = 0;
		CommunicationMethod = 0;
		NewCyrotixCommandSet = 0;
		LocalIP = "0.0.0.0";
		LocalPort = 30000;
		LocalArduinoPort = 30001;
		LocalStatePort = 30002;
		SnakeServerPort = 50000;
		BeamerSerialPorts = new List<string>();
		BeamerIPs = new List<string>();
		AVRCommunicationMethod = 1;
		AVRPortSpeed = 9600;
		AVRTimeOut = 6000;
		AVRPorts = new List<string>();
		DynamicAVRPorts = new List<string>();
		DynamicBeamerSerialPorts = new List<string>();
		PowerONCommands = new List<string>();

		// serial settings - adjustable
		SerialSpeed = 19200;
		SerialDataBits = 8;
		SerialStopBits = System.IO.Ports.StopBits.One;
		SerialParity = System.IO.Ports.Parity.None;
		SerialTimeout = 6000;
		StreamTimeout = 6000;

		// other settings - adjustable
		PowerONDelay = 30000;
		CommandDelay = 3000;

		// Called before the file is read, so both constructors must assign _logFunc before calling
		// setDefaults.
		_logFunc("Setting the defaults for Cyrotix projectors.\n\n");
		Pin = "";
		BeamerTCPPort = 0;

		// injected code commands.
		CmdsUSELESS = new List<string>() { "#VOL0!" };
		CmdsPOWERON = new List<string>() { "#PWR1!" };
		CmdsPOWEROFF = new List<string>() { "#PWR0!" };
		CmdsGETPOWERSTATE = new List<string>() { "#PWR?!" };
		CmdsSTATUSREAD = new List<string>() { "#ERR?!" };
		CmdsHDMI = new List<string>() { "#SRC5!" };
		CmdsBLANK = new List<string>() { "#BLK1!" };
		CmdsUNBLANK = new List<string>() { "#BLK0!" };
		CmdsGETBLANKSTATE = new List<string>() { "#BLK?!" };
		CmdsLAMPMODENORMAL = new List<string>() { "#IPM0!" };
		CmdsLAMPMODEECO = new List<string>() { "#IPM1!" };
		CmdsGETLAMPMODE = new List<string>() { "#IPM?!" };
		Cmds3DON = new List<string>() { "#TDS2!" };
		Cmds3DNVIDIA = new List<string>() { "#TDS2!" };
		Cmds3DOFF = new List<string>() { "#TDS5!" };
		CmdsGETSTEREOMODE = new List<string>() { "#TDS?!" };
		CmdsIMAGEREAL = new List<string>() { "#IPM1!" };
		// These lists hold several commands; the list order is kept exactly as written.
		CmdsMONOREAL = new List<string>() { "#TDS5!", "#PST4!", "#TDS2!", "#BLK0!" };
		CmdsMONODYNAMIC = new List<string>() { "#TDS5!", "#PST0!", "#BLK0!" };
		CmdsSTEREOREAL = new List<string>() { "#TDS5!", "#PST4!", "#TDS2!", "#BLK0!" };
		CmdsSTEREODYNAMIC = new List<string>() { "#TDS5!", "#PST0!", "#TDS2!", "#BLK0!" };
		CmdsGETIMAGEMODE = new List<string>() { "#PST?!" };
		ErrorCode = "Error";
		RET_STRING_REAL = "#IPM1!";
		RET_STRING_DYNAMIC = "#IPM0!";
		RET_STRING_3DNVIDIA = "#TDI2!";
		RET_STRING_3DOFF = "#TDI5!";

		InitCommands = new List<string>() { "" };

	} // setDefaults

	// =================================================
	// METHODS (INTERNAL)
	// =================================================
	// splits a config file line and composes a string array of what started as space- or comma-separated values
	private string[] splitBuffer(string buffer)
	{
		if(buffer == null)
		{
			return null;
		}
		// Consecutive separators give empty tokens, so "COM3, COM4" splits into "COM3", "" and
		// "COM4"; callers that collect lists skip the empty ones.
		return buffer.Split(new char[2] { ' ', ',' });
	}
	// counts the components of a config file line
	private int numComponents(string[] cmdStrings)
	{
		if (cmdStrings == null)
		{
			// Lets the loops below treat a null split result as having no tokens.
			return 0;
		}
		return cmdStrings.Length;
	}
	// converts a config file line (single value version) into a string
	private string lineBufferToString(string buffer, string keyWord, string debugText, string oldValue)
	{
		// Matching is a case-sensitive prefix test on the raw line, so a line with leading spaces
		// never matches, and a keyword appearing on several lines leaves the value from the last
		// one.
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		string[] cmdStrings = splitBuffer(buffer);
		// Takes the token right after the keyword without skipping empty tokens, so the value must
		// follow the keyword after a single separator.
		string newValue = cmdStrings[1];
		_logFunc(string.Format("  + {0}: {1}\n", debugText, newValue));
		return newValue;
	} // lineBufferToString
	// converts a config file line (list version) into a string list
	private List<string> lineBufferToStringList(string buffer, string keyWord, string debugText, List<string> oldValue)
	{
		// Returns the current list object unchanged when the line is not for this keyword; a match
		// builds and returns a fresh list, discarding every earlier entry.
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		string[] cmdStrings = splitBuffer(buffer);
		// First pass counts non-empty tokens after the keyword so the log can print the count and
		// place separators; the second pass collects them.
		int validEntries = 0;
		for (int i = 1; i < this.numComponents(cmdStrings); i++)
		{
			if (cmdStrings[i].Length > 0)
			{
				validEntries++;
			}
		}
		_logFunc(string.Format("  + Number of {0}: {1}\n", debugText, validEntries));
		_logFunc(string.Format("  + {0}: ", debugText));
		List<string> newValue = new List<string>();
		int k = 0;
		for (int j = 1; j < this.numComponents(cmdStrings); j++)
		{
			if (cmdStrings[j].Length > 0)
			{
				// Splitting removes spaces and commas, so Trim only strips other whitespace such
				// as tabs.
				string newValueString = cmdStrings[j].Trim();
				newValue.Add(newValueString);
				_logFunc(string.Format("{0}", newValueString));
				// Writes ", " after every collected entry but the last, and a newline after the
				// last; for "BeamerSerialPorts COM3, COM4" validEntries is 2 and the log reads
				// "COM3, COM4".
				if (k < validEntries - 1)
				{
					_logFunc(", ");
				}
				else
				{
					_logFunc("\n");
				}
				k++;
			}
		}
		return newValue;
	}
	// converts a config file line (array version) into a string array
	private string[] lineBufferToStringArray(string buffer, string keyWord, string debugText, string[] oldValue)
	{
		// Same two-pass scheme as the list version, but the exact count sizes the returned array.
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		string[] cmdStrings = splitBuffer(buffer);
		int validEntries = 0;
		for (int i = 1; i < numComponents(cmdStrings); i++)
		{
			if (cmdStrings[i].Length > 0)
			{
				validEntries++;
			}
		}
		_logFunc(string.Format("  + Number of {0}: {1}\n", debugText, validEntries));
		_logFunc(string.Format("  + {0}: ", debugText));
		// Sized from the first pass so that k fills every slot exactly once in the second pass.
		string[] newValue = new string[validEntries];
		int k = 0;
		for (int j = 1; j < numComponents(cmdStrings); j++)
		{
			if (cmdStrings[j].Length > 0)
			{
				newValue[k] = cmdStrings[j].Trim();
				// Underscores stand in for spaces, since a space would already have split the
				// token; "PWR_ON" is stored as "PWR ON".
				newValue[k] = newValue[k].Replace('_', ' ');
				_logFunc(string.Format("{0}", newValue[k]));
				if (k < validEntries - 1)
				{
					_logFunc(", ");
				}
				else
				{
					_logFunc("\n");
				}
				k++;
			}
		}
		return newValue;
	}
	// converts a config file line into a 32-bit integer
	private int lineBufferToInt32(string buffer, string keyWord, string debugText, int oldValue)
	{
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		// Int32.Parse throws on text that is not a whole number; the exception reaches the
		// constructor's catch, which ends reading the file with all values parsed so far kept.
		int newValue = Int32.Parse(splitBuffer(buffer)[1]);
		_logFunc(string.Format("  + {0}: {1}\n", debugText, newValue));
		return newValue;
	}
	// converts a config file line into a Parity enum type from SerialPort library
	private Parity lineBufferToParityEnum(string buffer, string keyWord, string debugText, Parity oldValue)
	{
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		string[] cmdStrings = splitBuffer(buffer);
		// The raw token is logged before matching, so an unrecognised word still shows in the log
		// even though the value does not change.
		_logFunc(string.Format("  + {0}: {1}\n", debugText, cmdStrings[1]));
		// Starts from the current value so that an unknown word leaves the setting as it was.
		Parity newValue = oldValue;
		// Comparison goes through ToLower, so "Even", "EVEN" and "even" all select Parity.Even.
		if (cmdStrings[1].ToLower() == "none")
		{
			newValue = Parity.None;
		}
		if (cmdStrings[1].ToLower() == "even")
		{
			newValue = Parity.Even;
		}
		if (cmdStrings[1].ToLower() == "mark")
		{
			newValue = Parity.Mark;
		}
		if (cmdStrings[1].ToLower() == "odd")
		{
			newValue = Parity.Odd;
		}
		if (cmdStrings[1].ToLower() == "space")
		{
			newValue = Parity.Space;
		}
		return newValue;
	}
	// converts a config file line into a StopBits enum from SerialPort library
	private StopBits lineBufferToStopBitsEnum(string buffer, string keyWord, string debugText, StopBits oldValue)
	{
		if ((buffer == null) || (!buffer.StartsWith(keyWord)))
		{
			return oldValue;
		}
		string[] cmdStrings = splitBuffer(buffer);
		_logFunc(string.Format("  + {0}: {1}\n", debugText, cmdStrings[1]));
		StopBits newValue = oldValue;
		// Matched case-insensitively like the parity names; a word other than one, none,
		// onepointfive or two leaves oldValue in place.
		if (cmdStrings[1].ToLower() == "one")
		{
			newValue = StopBits.One;
		}
		if (cmdStrings[1].ToLower() == "none")
		{
			newValue = StopBits.None;
		}
		if (cmdStrings[1].ToLower() == "onepointfive")
		{
			newValue = StopBits.OnePointFive;
		}
		if (cmdStrings[1].ToLower() == "two")
		{
			newValue = StopBits.Two;
		}
		return newValue;
	}

	/// <summary>
	/// Yields the built-in defaults only; no file is read.
	/// </summary>
	public MIBELIAConfiguration(appendToLogFunc logFunc)
	{
		_logFunc = logFunc;
		this.setDefaults();
	} // overloaded constructor

	/// <summary>
	/// Builds the defaults first and then overlays whatever the file provides, so keys missing from
	/// the file keep their default values.
	/// </summary>
	public MIBELIAConfiguration(string filename, appendToLogFunc logFunc)
	{
		_logFunc = logFunc; // connect to logger
		this.setDefaults(); // load default configuration
		// When the file is missing the constructor returns here, so the AVRCommunicationMethod
		// check at the end is skipped and DynamicAVRPorts stays an empty list.
		if (!System.IO.File.Exists(filename))
		{
			_logFunc(string.Format("Error loading configuration from file {0}. The file was not found. \n",filename));
			return; // default configuration will be loaded
		}
		_logFunc(string.Format("Loading the additional configuration from file {0}...\n", filename));
		try
		{
			// The using block closes the reader both on normal end of file and when a parse error
			// leaves the loop.
			using (StreamReader sr = new StreamReader(filename))
			{
				string line;
				while ((line = sr.ReadLine()) != null)
				{
					// updates the configuration values / default values specified in the file itself
					this.DummyMode = lineBufferToInt32(line, "DummyMode", "DummyMode", this.DummyMode);
					this.CommunicationMethod = lineBufferToInt32(line, "CommunicationMethod", "Communication Method", this.CommunicationMethod);
					this.NewCyrotixCommandSet = lineBufferToInt32(line, "NewCyrotixCommandSet", "NewCyrotixCommandSet", this.NewCyrotixCommandSet);
					this.LocalIP = lineBufferToString(line, "LocalIP", "Local IP Address", this.LocalIP);
					this.LocalPort = lineBufferToInt32(line, "LocalPort", "Local TCP Port", this.LocalPort);
					// The file keywords do not always match the property names: LocalAVRPort sets
					// LocalArduinoPort, LocalSnakePort sets SnakeServerPort, NetworkPIN sets Pin,
					// and NetworkStreamTimeout sets StreamTimeout.
					this.LocalArduinoPort = lineBufferToInt32(line, "LocalAVRPort", "Local TCP Port (AVR)", this.LocalArduinoPort);
					this.LocalStatePort = lineBufferToInt32(line, "LocalStatePort", "Local TCP Port (State)", this.LocalStatePort);
					this.SnakeServerPort = lineBufferToInt32(line, "LocalSnakePort", "Local TCP Port (Snake)", this.SnakeServerPort);
					this.Pin = lineBufferToString(line, "NetworkPIN", "Beamer PIN", this.Pin);
					this.BeamerSerialPorts = lineBufferToStringList(line, "BeamerSerialPorts", "Beamer Interfaces (RS232)", this.BeamerSerialPorts);
					this.BeamerIPs = lineBufferToStringList(line, "BeamerIPs", "Beamer Interfaces (IP)", this.BeamerIPs);
					this.BeamerTCPPort = lineBufferToInt32(line, "BeamerTCPPort", "Beamer TCP Port", this.BeamerTCPPort);
					this.AVRCommunicationMethod = lineBufferToInt32(line, "AVRCommunicationMethod", "AVR Communication Method", this.AVRCommunicationMethod);
					this.AVRPorts = lineBufferToStringList(line, "AVRPorts", "Beamer Interfaces (AVR)", this.AVRPorts);
					this.AVRPortSpeed = lineBufferToInt32(line, "AVRSpeed", "Boudrate (AVR)", this.AVRPortSpeed);
					this.AVRTimeOut = lineBufferToInt32(line, "AVRTimeOut", "Timeout (AVR)", this.AVRTimeOut);
					this.SerialSpeed = lineBufferToInt32(line, "SerialSpeed", "Boudrate (Serial)", this.SerialSpeed);
					this.SerialTimeout = lineBufferToInt32(line, "SerialTimeout", "Timeout (Serial)", this.SerialTimeout);
					this.SerialDataBits = lineBufferToInt32(line, "SerialDataBits", "Data Bits (Serial)", this.SerialDataBits);
					this.SerialParity = lineBufferToParityEnum(line, "SerialParity", "Parity (Serial)", this.SerialParity);
					this.SerialStopBits = lineBufferToStopBitsEnum(line, "SerialStopBits", "StopBits (Serial)", this.SerialStopBits);
					this.StreamTimeout = lineBufferToInt32(line, "NetworkStreamTimeout", "Network Stream Timeout", this.StreamTimeout);
					this.PowerONDelay = lineBufferToInt32(line, "PowerONDelay", "Boot Delay", this.PowerONDelay);
					this.CommandDelay = lineBufferToInt32(line, "CommandDelay", "Command Delay", this.CommandDelay);
					this.PowerONCommands = lineBufferToStringList(line, "PowerONCommands", "Boot Commands (Power ON)", this.PowerONCommands);
					// A list keyword replaces the default list as a whole; for example a
					// CMDsPowerON line with two commands leaves CmdsPOWERON holding just those
					// two.
					this.InitCommands = lineBufferToStringList(line, "InitializationCommands", "Initialization Commands (Beamer INIT)", this.InitCommands);
					this.CmdsPOWERON = lineBufferToStringList(line, "CMDsPowerON", "Commands (Power ON)", this.CmdsPOWERON);
					this.CmdsPOWEROFF = lineBufferToStringList(line, "CMDsPowerOFF", "Commands (Power OFF)", this.CmdsPOWEROFF);
					this.CmdsGETPOWERSTATE = lineBufferToStringList(line, "CMDsGetPowerState", "Commands (Power ?)", this.CmdsGETPOWERSTATE);
					this.CmdsHDMI = lineBufferToStringList(line, "CMDsHDMI", "Commands (HDMI)", this.CmdsHDMI);
					this.CmdsBLANK = lineBufferToStringList(line, "CMDsBlank", "Commands (Blank)", this.CmdsBLANK);
					this.CmdsUNBLANK = lineBufferToStringList(line, "CMDsUnBlank", "Commands (UnBlank)", this.CmdsUNBLANK);
					this.CmdsGETBLANKSTATE = lineBufferToStringList(line, "CMDsGetBlankState", "Commands (GetBlankState)", this.CmdsGETBLANKSTATE);
					this.CmdsSTATUSREAD = lineBufferToStringList(line, "CMDsStatusRead", "Commands (Status Read)", this.CmdsSTATUSREAD);
					this.CmdsLAMPMODENORMAL = lineBufferToStringList(line, "CMDsLampModeNormal", "Commands (LampMode Normal)", this.CmdsLAMPMODENORMAL);
					this.CmdsLAMPMODEECO = lineBufferToStringList(line, "CMDsLampModeEco", "Commands (LampMode ECO)", this.CmdsLAMPMODEECO);
					this.CmdsGETLAMPMODE = lineBufferToStringList(line, "CMDsGetLampMode", "Commands (LampMode ?)", this.CmdsGETLAMPMODE);
					this.Cmds3DON = lineBufferToStringList(line, "CMDs3DON", "Commands (3D DLP)", this.Cmds3DON);
					this.Cmds3DNVIDIA = lineBufferToStringList(line, "CMDs3DNvidia", "Commands (3D NVidia)", this.Cmds3DNVIDIA);
					this.Cmds3DOFF = lineBufferToStringList(line, "CMDs3DOFF", "Commands (3D OFF)", this.Cmds3DOFF);
					this.CmdsGETSTEREOMODE = lineBufferToStringList(line, "CMDsGet3DState", "Commands (3D ?)", this.CmdsGETSTEREOMODE);
					this.CmdsMONOREAL = lineBufferToStringList(line, "CMDsMonoReal", "Commands (Image Mono Real)", this.CmdsMONOREAL);
					this.CmdsMONODYNAMIC = lineBufferToStringList(line, "CMDsMonoDynamic", "Commands (Image Mono Dynamic)", this.CmdsMONODYNAMIC);
					this.CmdsSTEREOREAL = lineBufferToStringList(line, "CMDsStereoReal", "Commands (Image Stereo Real)", this.CmdsSTEREOREAL);
					this.CmdsSTEREODYNAMIC = lineBufferToStringList(line, "CMDsStereoDynamic", "Commands (Image Stereo Dynamic)", this.CmdsSTEREODYNAMIC);
					this.CmdsGETIMAGEMODE = lineBufferToStringList(line, "CMDsGetImageMode", "Commands (Get Image Mode)", this.CmdsGETIMAGEMODE);
				}
			}
		}
		catch (Exception e)
		{
			// Any exception, for instance from Int32.Parse or from indexing a line that has only a
			// keyword, stops the read; values set by earlier lines stay in effect.
			_logFunc(string.Format("Error while reading the configuration file {0}: {1}\n\n", filename, e.Message));
		}
		finally
		{
			// Written whether the read succeeded or failed.
			_logFunc("Finished loading the configuration.\n\n");
		}
		// Runs after a file has been found, whether or not reading it finished without error, and
		// uses the final value of AVRCommunicationMethod, from the file or the default of 1.
		if (this.AVRCommunicationMethod == 2)
		{
			// Copies the reference, so later changes to either property's list contents show up
			// through both.
			this.DynamicAVRPorts = this.AVRPorts;
		}

	} // real constructor
} // MIBELIAConfiguration

} // namespace mibelia
