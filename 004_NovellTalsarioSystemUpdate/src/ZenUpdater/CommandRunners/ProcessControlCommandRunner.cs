using System;
using System.Diagnostics;
using System.IO;
using Novell.Talsario.Resolver;
using Novell.Talsario.SystemUpdate.ZenUpdater.XmlClasses;
using Debug;

namespace Novell.Talsario.SystemUpdate.ZenUpdater.CommandRunners
{
	/// <summary>
	/// Useful for starting or killing user process.
	/// </summary>
	public class ProcessControlCommandRunner : CommandRunner
	{
		#region Constants and Variable
		/// <summary>
		/// Upper bound in milliseconds on how long stopProcess waits for each process to exit after
		/// CloseMainWindow before killing it; with SLEEP_TIME of 1000 that is about 30 polls.
		/// </summary>
		public const int TIMEOUT_VALUE = 30000;
		/// <summary>
		/// Poll interval in milliseconds, also used as the seconds-to-milliseconds multiplier for
		/// the WAIT_BEFORE_LAUNCH and WAIT_AFTER_LAUNCH sleeps.
		/// </summary>
		public const int SLEEP_TIME = 1000;
		public const string HIDE_PROCESS_WINDOW = "HIDE_PROCESS_WINDOW";
		public const string START_PROCESS_ALL_SESSIONS = "ALL_SESSIONS";
		public const string WAIT_FOR_EXIT = "WAIT_FOR_EXIT";
		public const string WAIT_AFTER_LAUNCH = "WAIT_AFTER_LAUNCH";
		public const string WAIT_BEFORE_LAUNCH = "WAIT_BEFORE_LAUNCH";
		public const string ATTRIBUTE_CHECK_EXIT_CODE = "exitCodeExpn";
		public const string ATTRIBUTE_TIMEOUT = "timeout";
		public const string ATTRIBUTE_SECONDS = "seconds";
		public const string REDIRECT_OUTPUT = "REDIRECT_OUTPUT";
		public const string ATTRIBUTE_FILEPATH = "filePath";
		#endregion
		/// <summary>
		/// Creates a runner for the given update command
		/// </summary>
		/// <param name="command">UpdateCommand object that conatin details to run the command</param>
		/// <param name="logDir">Path to log directory</param>
		public ProcessControlCommandRunner(UpdateCommand command, string logDir) : base(command, logDir)
		{
		}
		/// <summary>
		/// Runs the command
		/// </summary>
		public override bool runCommand()
		{
			// Any command type other than PROCESS_STOP is treated as a start.
			if(command.type.Equals(CommandType.PROCESS_STOP.ToString()))
			{
				return this.stopProcess();	
			}
			
			return this.startProcess();
		}	

		/// <summary>
		/// Asks every process with the resolved name to close, waits up to TIMEOUT_VALUE for each,
		/// then kills it; an exception on any one stops the loop and leaves later processes
		/// untouched.
		/// </summary>
		public bool stopProcess()
		{
			string processName = resolveString(command.command);

			Process[] processes = Process.GetProcessesByName(processName);
			debugMessage("Found " + processes.Length + " instances of " + processName);

			// Try to close each nicely. Wait for a certain amount of time. If that fails then kill it.
			// Count how many times we loop. If we loop too many times then just give up. Don't
			// exactly know if this is necessary, but just in case.
			int looping = 0;

			try
			{
				foreach(Process p in processes)
				{
					// The wait budget is per process, so five stubborn processes can take about
					// 150 seconds in total.
					looping = 0; // Reset that boy.

					// CloseMainWindow only sends a close request and does nothing for processes
					// without a main window, which then wait out the whole timeout before Kill.
					if(!p.HasExited) p.CloseMainWindow();

					while(!p.HasExited && looping < TIMEOUT_VALUE)
					{
						System.Threading.Thread.Sleep(SLEEP_TIME);
						looping += SLEEP_TIME;
					}

					if(!p.HasExited) p.Kill();
					// Releases this handle only; the process itself has already exited or been
					// killed.
					p.Close();
				}
			}
			catch(Exception e)
			{
				setStatus(UpdateStatus.ERROR,
					StatusMessage.ERROR_STOPPING_PROCESS, new string[]{ processName, e.Message});
				return false;
			}
			return true;

		}

		/// <summary>
		/// Starts the resolved program directly, or in all sessions when ALL_SESSIONS is set;
		/// waiting, exit-code checks and output redirection apply only to the direct start.
		/// </summary>
		public bool startProcess()
		{			
			string processName = resolveString(command.command);
			string options = resolveString( command.CommandArguments );
			try
			{
				bool hideWindow = false;
				bool startAsUser = false;
				int waitTimeout = 0;
				string checkValue = null;
				string outFile = null;
				debugMessage("Starting process: " + processName + " Option : " + options);
				if (command.hasZENAttribute(REDIRECT_OUTPUT,ATTRIBUTE_FILEPATH))
				{
					outFile = resolveString(command.getZENAttributeValue(REDIRECT_OUTPUT,ATTRIBUTE_FILEPATH));
					debugMessage("outFile :"+outFile);
				}
				if (command.hasZENOption(START_PROCESS_ALL_SESSIONS))
				{
					startAsUser = true;
				}
				if (command.hasZENOption(HIDE_PROCESS_WINDOW))
				{
					hideWindow = true;
				}
				if (command.hasZENOption(WAIT_FOR_EXIT))
				{
					// WAIT_FOR_EXIT without a timeout waits indefinitely; a waitTimeout of 0 later
					// means "do not wait".
					waitTimeout = int.MaxValue;
					if (command.hasZENAttribute(WAIT_FOR_EXIT,ATTRIBUTE_TIMEOUT))
					{
						String waitTimeString = command.getZENAttributeValue(WAIT_FOR_EXIT,ATTRIBUTE_TIMEOUT);
						try
						{
							waitTimeout = int.Parse(waitTimeString);
						}
						catch (Exception )
						{
							debugMessage("Unable to parse wait time parameter: "+waitTimeString+" will not wait for exit");
							// A bad timeout turns waiting off, so no exit-code check is done
							// either.
							waitTimeout = 0;
						}
					}
					if (command.hasZENAttribute(WAIT_FOR_EXIT,ATTRIBUTE_CHECK_EXIT_CODE))
					{
						string codeToMatch = command.getZENAttributeValue(WAIT_FOR_EXIT,ATTRIBUTE_CHECK_EXIT_CODE);
						if ( string.IsNullOrEmpty(codeToMatch) )
						{
							// An empty pattern means only exit code 0 counts as success.
							checkValue = "^0$";
						}
						else
						{
							checkValue = codeToMatch;
						}
					}
				}
				if (command.hasZENOption(WAIT_BEFORE_LAUNCH))
				{
					// Defaults to 10 seconds when the attribute is absent.
					int secondsToWait = command.getZENAttributeValueInt(WAIT_BEFORE_LAUNCH,ATTRIBUTE_SECONDS,10);
					debugMessage("Going to sleep for ["+secondsToWait+"] seconds before launching");
					System.Threading.Thread.Sleep(((int)secondsToWait)*SLEEP_TIME);
				}
				if ( !startAsUser )
				{
					Process exec = new Process();
					exec.StartInfo.FileName = processName;
					exec.StartInfo.Arguments = options;
					if (!string.IsNullOrEmpty(outFile))
					{
						exec.StartInfo.RedirectStandardOutput = true;
						// to get the process output 
						// set the UseShellExecute as false to use CreateNoWindow/RedirectStandardOutput
						exec.StartInfo.UseShellExecute = false;
					}
					if (hideWindow)
					{
						exec.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					}
					exec.Start();
					// if outFile is not empty write the redirected output to the specified file
					if (!string.IsNullOrEmpty(outFile))
					{						
						// Output is read to the end before WaitForExit so the child cannot block
						// on a full pipe; this also means the call waits for the child to close
						// its output even when waitTimeout is 0.
						using (StreamReader reader = exec.StandardOutput)
						{	
							string opResult = reader.ReadToEnd();
							using (TextWriter w = File.CreateText(outFile))
							{								
								w.Write(opResult);
							}
						}
					}
					// With waitTimeout 0 this returns immediately and the exit is not checked.
					exec.WaitForExit(waitTimeout);
					if (waitTimeout != 0)
					{
						if (!exec.HasExited)
						{
							debugMessage(processName+" did not return before the specified timeout");
							throw new Exception("Process timed out");
						}
						else
						{
							if (checkValue != null)
							{
								int actualReturnValue = exec.ExitCode;
								debugMessage("The exit code of the process is "+actualReturnValue);
								// The exit code is matched as decimal text against a regular
								// expression, so an unanchored pattern like "0" also accepts 10 or
								// -20.
								if (!System.Text.RegularExpressions.Regex.IsMatch(""+actualReturnValue,checkValue))
								{
									throw new Exception("The exit code of the process did not match with success codes.");
								}
							}
						}
					}
				} 
				else
				{
					ProcessStarter.PROCESS_INFORMATION ai = new ProcessStarter.PROCESS_INFORMATION();
					// The returned process information is not used, so no wait or exit-code check
					// is possible on this path.
					ProcessStarter.launchProcessInAllSessions(processName, options, false, ref ai);
				}
				//as we sleep after the process started, the process may prompt the
				//user for something or it may try to shut down current running processes etc.
				if (command.hasZENOption(WAIT_AFTER_LAUNCH))
				{
					int secondsToWait = command.getZENAttributeValueInt(WAIT_AFTER_LAUNCH,ATTRIBUTE_SECONDS,10);
					debugMessage("Going to sleep for ["+secondsToWait+"] seconds after launching");
					System.Threading.Thread.Sleep(((int)secondsToWait)*SLEEP_TIME);
				}
			}
			catch (Exception e)
			{	
				setStatus(UpdateStatus.ERROR,
					StatusMessage.ERROR_STARTING_PROCESS,
					new string[]{processName, e.Message});          
				return false;
			}
			return true;
		}	
	}
}
