/*
 * Writes timestamped text lines and binary stitch records to per-name files in a shared folder.
 * SetLoggerPath sets that folder and the tick baseline as static state, and it must run before a
 * Logger is constructed, because the constructor builds its file paths from the folder at that
 * moment. Each text write opens the file through GetStreamWriter, writes, flushes and closes it,
 * so no file stays open between calls. Text output only happens after EnableLog is set to true,
 * while the binary writers check their own flags.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace EcOnPc
{
	/// <summary>
	/// This class writes protocol messages to a log file. 
	/// </summary>
	public class Logger
	{
		// Interface
		
		/// <value>
		/// Set to true enables the Logger to write all messages to file. Set to false
		/// prevent Logger from writing all messages to protocoll file.
		/// </value>
		public bool	EnableLog 
		{
			get {return enableLog;}
			set {enableLog = value;}
		}
		/// <summary>
		/// Also records the current tick count; the tick-prefixed writers print milliseconds
		/// elapsed since this call.
		/// </summary>
		public static void SetLoggerPath(string pathName)
		{
			workingFolder = pathName;
			TimeStamp = GetTickCount();
		}
		/// <value>
		/// Set to true renew existing protocoll file. Set to false
		/// append new protocoll to existing protocoll file.
		/// </value>
		public bool	CreateNewFile 
		{
			get {return createNewFile;}
			set {createNewFile = value;}
		}

		// private members
		private static string workingFolder;
		private static uint TimeStamp;
		
		private bool mFullFragment = false;
		private bool mBinaryExp = false;

		private string filePath = "log.txt";
		private string filePathLong = "log.txt";
		private string filePathBin = "log.exp";

		private bool enableLog = false;
		private bool createNewFile = false;

		// private Member Functions
		[DllImport("Kernel32.dll")]
		private static extern uint GetTickCount();

		public Logger(string name)
		{
			// Example: folder C:/w and name com give C:/w/com.txt, C:/w/comlong.txt and
			// C:/w/com.exp.
			filePath=workingFolder+"/"+name+".txt";
			filePathLong=workingFolder+"/"+name+"long.txt";
			filePathBin=workingFolder+"/"+name+".exp";
		}

		/// <summary>
		/// create or open the log file an return a StreamWriter. If the log file does not exist a file is
		/// writeStream with name of fileName is created. Otherwise the append flag is set on, that if 
		/// WriteMsg is called next message is appended.
		/// </summary>
		/// <returns>returns a StreamWriter object that could be used for redirecting the logger output.</returns>
		public StreamWriter GetStreamWriter( string fileName)
		{
			// Returns null when logging is off; every caller tests for null and skips its output.
			if(false == enableLog) return null;

			FileInfo fileInfo = new FileInfo(fileName);
			FileStream writeStream = null;
			try
			{
				if (fileInfo.Exists)
				{
					// A file of 500000 bytes or more, or a pending CreateNewFile request, is
					// truncated by FileMode.Create; otherwise the existing content is kept.
					if (fileInfo.Length >= 500000L || createNewFile)
						writeStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
					else
						writeStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite);
				}
				else
					writeStream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
			}
			catch (IOException)
			{
				if (writeStream != null) writeStream.Close();
				// An IOException while opening turns logging off for this instance, so later
				// writes return at once instead of retrying.
				enableLog = false;
				return null;
 			}
			// renewed once, then appended to
			createNewFile = false;

            StreamWriter logWriter = new StreamWriter(writeStream);
            // Seeking to the end makes each write append after the existing text; after a
            // truncating open the file is empty and the position stays at zero.
            logWriter.BaseStream.Seek(0, SeekOrigin.End);
            return logWriter;
		}

		/// <summary>
		/// Write input to log file (if EnableLog flag is true).
		/// </summary>
		/// <param name="input">message to write to log file.</param>
		public void WriteLogLine(String input)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
            logWriter.WriteLine();
			logWriter.Write("{0} {1} ", System.DateTime.Now.ToLongTimeString(), System.DateTime.Now.ToShortDateString());
 			logWriter.Write(input);
            logWriter.Flush();
            logWriter.Close();
		}

		public void WriteLogLineEx(String input)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			logWriter.WriteLine();
			uint tick = GetTickCount()-TimeStamp;
			// The length test keeps Substring from throwing on short input; lines starting with
			// <GUICommand are indented two spaces further than other lines.
			if(input.Length>=11 && input.Substring(0,11)=="<GUICommand")
				logWriter.Write("  {0}\t", tick.ToString());
			else
				logWriter.Write("{0}\t", tick.ToString());
			logWriter.Write(input);
            logWriter.Flush();
            logWriter.Close();
		}

		public void WriteLog(String input)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			// No line break is written first, so this text continues the current line.
			logWriter.Write(input);
            logWriter.Flush();
            logWriter.Close();
		}

		public void WriteError(String input, int code)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			logWriter.WriteLine();
			// A zero code is left out of the prefix: code 5 gives "ERROR 5: msg (time date)", code
			// 0 gives "ERROR: msg (time date)".
			if(code != 0)
				logWriter.Write("ERROR {0}: {1} ({2} {3}) ", code, 
				    input, System.DateTime.Now.ToLongTimeString(),
				    System.DateTime.Now.ToShortDateString());
			else
				logWriter.Write("ERROR: {0} ({1} {2}) ", 
				    input, System.DateTime.Now.ToLongTimeString(),
				    System.DateTime.Now.ToShortDateString());
			logWriter.Flush();
			logWriter.Close();
		}

		public void WriteException(String input, Exception ex)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			logWriter.WriteLine();
			// The exception message fills the first slot and the caller's text the second.
			logWriter.Write("EXCEPTION {0}: {1} ({2} {3}) ", ex.Message, 
			    input, System.DateTime.Now.ToLongTimeString(),
			    System.DateTime.Now.ToShortDateString());
			logWriter.Flush();
			logWriter.Close();
		}

		public void WriteReply(String input)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if(logWriter == null)	return;
			logWriter.WriteLine();
			logWriter.Write("\t" + input);
 			logWriter.Flush();
            logWriter.Close();
		}

		public void WriteHeader(ref OptimaCommands.OptimaCmdHeader cmdHeader, int nbOfBytes, string type)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			logWriter.WriteLine();
			uint tick = GetTickCount()-TimeStamp;
			// The raw id is cast to TOptimaCmdId so the log shows the enum name when the value is
			// defined, otherwise the number.
			TOptimaCmdId cmdId = (TOptimaCmdId)cmdHeader.CmdId;

			// Tab-separated fields: elapsed ticks, receiver and command, sender with both data
			// bytes and checksum, then byte count and type in parentheses.
			logWriter.Write("{0}\t{1} {2}\t{3} {4} {5} {6}\t({7} {8})\t", 
				tick.ToString(), cmdHeader.ReceiverId.ToString(), cmdId.ToString(), cmdHeader.SenderId.ToString(),
				cmdHeader.DataByte1.ToString(), cmdHeader.DataByte2.ToString(),	cmdHeader.CmdChecksum.ToString(),
				nbOfBytes.ToString(), type);
 			logWriter.Flush();
            logWriter.Close();
		}

		public void WriteCounts(int counts)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			// No line break first, so the count is appended to the end of the previous line, such
			// as a header from WriteHeader.
			logWriter.Write(" {0}", counts.ToString());
 			logWriter.Flush();
            logWriter.Close();
		}

		public void WriteGarbage(Byte[] buff, int nbOfBytes)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			logWriter.WriteLine();
			uint tick = GetTickCount()-TimeStamp;
			logWriter.Write("{0} garbage ", tick.ToString());
			// Reads buff[0] to buff[nbOfBytes-1] and prints each byte in decimal, then the count
			// in parentheses.
			for( int i = 0; i < nbOfBytes; i++)
                logWriter.Write("{0} ", buff[i].ToString());
			logWriter.Write("({0})", nbOfBytes.ToString());
			logWriter.Flush();
            logWriter.Close();
		}

		public void WriteFragment(OptimaCommands.ExpFragmentBuffer fragmentBuffer, int validElements, 
			byte ChecksumLest, byte ChecksumL, byte ChecksumH, byte ChecksumHest)
		{
			StreamWriter logWriter = GetStreamWriter(filePath);
			if( logWriter == null)	return;
			
			if(mFullFragment)
				for(int i=0;i<validElements;i++)
				{
					// Only entries whose code equals ExpDesign.kCmdCC_JUMP are listed, each
					// followed by its index.
					if(fragmentBuffer.expFragment[i].code == ExpDesign.kCmdCC_JUMP)
					{
						logWriter.WriteLine();
						logWriter.Write("{0} {1} {2} {3} ({4})", fragmentBuffer.expFragment[i].deltaX.ToString(),
							fragmentBuffer.expFragment[i].deltaY.ToString(),
							fragmentBuffer.expFragment[i].RPM.ToString(), 
							fragmentBuffer.expFragment[i].code.ToString(),
							i.ToString());
					}
				}
			if (mFullFragment)
			using(FileStream outString = new FileStream(filePathBin, FileMode.OpenOrCreate, 
				FileAccess.ReadWrite))
			{
				using(BinaryWriter binaryWriter = new BinaryWriter(outString))
				{
					binaryWriter.BaseStream.Seek(0, SeekOrigin.End);
					for(int i = 0; i < validElements; i++)
					{
						// Each element becomes two little-endian 16-bit deltas, preceded by the
						// byte 0x80 and its code byte when the code is non-zero; a zero-code
						// element is just four delta bytes.
						if(fragmentBuffer.expFragment[i].code != 0)
						{
							binaryWriter.Write((byte) 0x80);
							binaryWriter.Write((byte)	fragmentBuffer.expFragment[i].code);
						}
						binaryWriter.Write((short) fragmentBuffer.expFragment[i].deltaX);
						binaryWriter.Write((short) fragmentBuffer.expFragment[i].deltaY);
					}
					// A fragment shorter than OptimaCommands.OM1_FRAGMENT_SIZE is followed by the
					// bytes 0x80 0x01; a full fragment gets no trailer.
					if(validElements != OptimaCommands.OM1_FRAGMENT_SIZE)
					{
						binaryWriter.Write((byte) 0x80);
						binaryWriter.Write((byte) 0x01);
					}
					binaryWriter.Flush();
					binaryWriter.Close();
				}
			}

			logWriter.WriteLine();
			logWriter.Write("{0} {1} {2} {3} (checksumme of {4} stitches)", ChecksumHest.ToString(), 
				ChecksumH.ToString(), ChecksumL.ToString(), 
				ChecksumLest.ToString(), validElements.ToString());
 			logWriter.Flush();
            logWriter.Close();
		}

		public void WriteBinaryExp(OptimaCommands.ExpFragmentBuffer fragmentBuffer, int validElements)
		{
			// Same record layout as WriteFragment but with no trailer; it depends only on
			// mBinaryExp, not on EnableLog, because it opens the binary file directly.
			if (mBinaryExp)
				using (FileStream outString = new FileStream(filePathBin, FileMode.OpenOrCreate, FileAccess.ReadWrite)) 
				{
                    using (BinaryWriter binaryWriter = new BinaryWriter(outString)) 
					{
                        binaryWriter.BaseStream.Seek(0, SeekOrigin.End);
                        for (int i = 0; i < validElements; i++) 
						{
							if(fragmentBuffer.expFragment[i].code != 0) 
							{
								binaryWriter.Write((byte) 0x80);
								binaryWriter.Write((byte)	fragmentBuffer.expFragment[i].code);
							}
							binaryWriter.Write((short) fragmentBuffer.expFragment[i].deltaX);
							binaryWriter.Write((short) fragmentBuffer.expFragment[i].deltaY);
						}
						binaryWriter.Flush();
						binaryWriter.Close();
					}
				}
		}
	}
}
