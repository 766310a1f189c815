using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

// In this namespace we define a local log for events
namespace Valdemex.Launcher
{
	public class EventLogging
	{
		// raised when a download profile file has been completed and closed
		public delegate void ReadyToSendEventHandler(string strFileToBeSent);
		
		public event ReadyToSendEventHandler ReadyToSend
		{
			// Synchronized locks on this, the same lock AddEvent takes.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { m_ReadyToSend += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { m_ReadyToSend -= value; }
		}
		

		private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger("Launcher");  // for debugging/managing the launcher itself

		public string GeneratedGuid
		{
			get { return m_strGuid; }
		}

		public string ComputerName
		{
			get { return m_strComputer; }
		}

		private string m_strGuid;
		private string m_strComputer;
		private string m_strEventFile;
		private string m_strProfileFile = "";
		private System.Threading.Thread m_Thread;
		private LinkedList<String> m_Storage;			
		private int m_iRecords;
		private bool m_bRunning = true;
        private ReadyToSendEventHandler m_ReadyToSend;

		public EventLogging(int iRecords)
		{
			m_Storage = new LinkedList<String>();
			
			m_iRecords = iRecords;

			// generate GUID
			m_strGuid = Guid.NewGuid().ToString();
			
			// generate computername
			m_strComputer = Environment.MachineName;

			// event log file
			m_strEventFile = AssembleFilename("Events");

			// to not run too invasive
			m_Thread = new System.Threading.Thread(ThreadFunc);
			m_Thread.IsBackground = true;
			m_Thread.Priority = ThreadPriority.BelowNormal;
			m_Thread.Start();
		}

		~EventLogging()
		{
			m_bRunning = false;
		}

		private string AssembleFilename(string name)
		{
			string strAsmPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			string strAbsoluteFilename = strAsmPath + "\\Logs\\";
			strAbsoluteFilename	+= name + "_";
			strAbsoluteFilename	+= string.Format("{0}_", m_strComputer);
			strAbsoluteFilename	+= string.Format("{0}_", m_strGuid);
			// Files land in a Logs folder beside the assembly, which StreamWriter expects to exist
			// already.
			strAbsoluteFilename	+= DateTime.Now.ToString("yyyyMMdd-HH.mm.ss");
			strAbsoluteFilename += ".log";
			return strAbsoluteFilename;
		}

		public void NewDownload()
		{
			// Only the name changes here; the thread opens the file when it handles the next
			// non-empty event.
			m_strProfileFile = AssembleFilename("DownloadProfile");	// also used as a flag that the profile filename is to be refreshed
		}

		public void AddEvent(string str)
		{
			// Feed the event into a linked list, which is faster than writing it directly to the disk 
			lock (this)
			{
				m_Storage.AddLast(str);
			}
		}

		private void ThreadFunc()
		{
			int iProfileRecords = 0;
			string strLastProfileFile = "";

			TextWriter tw = null;
			TextWriter ptw = null;
			try
			{
				while(m_bRunning)
				{
					while(m_Storage.Count > 0)
					{
						String line = "";
						lock(this)
						{
							line = m_Storage.First.Value;
							m_Storage.RemoveFirst();
						}
						// Empty events reach neither file.
						if(line.Length > 0)
						{							
							// Reopened in append mode for every line, so each line is on disk
							// before the next one.
							tw = new StreamWriter(m_strEventFile, true);
							tw.WriteLine(line);	
							tw.Flush();
							tw.Close();
							tw.Dispose();
							tw = null;

							// if necessary, switch over/create download profile file
							if(m_strProfileFile != strLastProfileFile)
							{
								// we need to close the current file
								if(ptw != null)
								{
									ptw.Close();
									ptw.Dispose();
									ptw = null;										
									if(m_ReadyToSend != null)
										m_ReadyToSend(strLastProfileFile);
									// reset counter
									iProfileRecords = 0;
								}

								// we need to open up a new file
								if(m_strProfileFile.Length > 0)
								{
									strLastProfileFile = m_strProfileFile;  // remember a working file to set file marker correctly in next iteration
									ptw = new StreamWriter(strLastProfileFile);
									iProfileRecords = 0;
								}
							}

							// write it away in the desired sequence
							if(ptw != null)	// profile file?
							{
								if(iProfileRecords < m_iRecords)  // profile holds a limited number of lines
								{
									ptw.WriteLine(line);
									ptw.Flush();
									iProfileRecords++;

									// The last allowed line closes the file, so with iRecords 50
									// the 50th line raises ReadyToSend.
									if(iProfileRecords >= m_iRecords)
									{
										ptw.Close();
										ptw.Dispose();
										ptw = null;
										if(m_ReadyToSend != null)
											m_ReadyToSend(strLastProfileFile);
									}
								}
							}
						}
					}
						
					Thread.Sleep(1000);
				}
			}
			catch(Exception e)
			{
				// Any exception ends the thread, so events added afterwards are only queued.
				m_Log.Error("Failed writing event log", e);			
			}
			finally
			{
				if(tw != null)
				{
					tw.Close();
					tw.Dispose();
				}
				if(ptw != null)
				{
					ptw.Close();
					ptw.Dispose();
				}
			}
		}
	}
}
