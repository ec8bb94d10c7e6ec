/*
 * Runs as a console watchdog that once a minute reads a counter from a pid file and restarts two
 * programs when the counter stays at zero, stops rising, or cannot be read. Main runs the loop and
 * keeps its counters in static fields. restartPrograms kills and relaunches both programs and
 * resets those counters. logfile appends timestamped lines that Main later parses. When the
 * connection check fails on two or more consecutive minutes, the newest log line's age decides
 * whether to force a reboot.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;


namespace selfWatchDogConsole
{
    class Program
    {
        /// <summary>
        /// Loop state shared by Main and restartPrograms: the latest and previous counter readings,
        /// the number of consecutive stalled or failed minutes, the number of consecutive failed
        /// connection checks, and the number of consecutive zero readings.
        /// </summary>
        static long present_count = 0;
        static long last_count = 0;
        static long minutes_elapsed = 0;
        static int internetCount = 0;
        static long count_zero = 0;

        /// <summary>
        /// Win32 call from wininet; flag 1 asks it to force a connection to the given URL, and it
        /// returns false when that fails.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private extern static bool InternetCheckConnection(string lpszUrl, int dwFlags, int dwReserved);

        static void Main(string[] args)
        {
            Console.WriteLine("Ixravel WatchDog");
            try
            {
                // A missing log file throws and lands in the catch, which creates the file; an
                // existing but empty file is only written to.
                int loglines = System.IO.File.ReadAllLines("log_watchdog.txt").Length;
                if (loglines == 0)
                {
                    logfile("First Run");

                }
            }
            catch (Exception)
            {
                StreamWriter newLog = new StreamWriter("log_watchdog.txt");
                newLog.Close();
                logfile("First Run");
            }

            // Both programs are relaunched at startup, so every counter begins at zero.
            restartPrograms();

            while (1 == 1)
            {
                // Each pass takes one minute, so the thresholds below count minutes.
                System.Threading.Thread.Sleep(60000);

                try
                {
                    // Check for Internet Connection
                    if (!InternetCheckConnection("http://www.google.com/", 1, 0))
                    {
                        // Counts consecutive failed checks; any success resets it.
                        internetCount++;
                        Console.WriteLine("Internet not on");
                    }
                    else
                    {
                        internetCount = 0;
                    }
                    // Ixravel Application
                    string file_output = System.IO.File.ReadAllText("c:\\program files\\mantarobotrobotapplication\\ixravel.pid");
                    Console.WriteLine("Read from the pid file " + file_output);
                    if (file_output.Length < 1)
                    {
                        restartPrograms();
                    }

                    // Convert.ToInt32 throws on non-numeric text, including the empty string left
                    // after the restartPrograms call above; the outer catch then counts it as an
                    // elapsed minute.
                    present_count = Convert.ToInt32(file_output);
                    // Zero readings have their own counter: readings 0, 0, 0 take count_zero to 1,
                    // 2, 3, and the restart fires on the third minute. last_count is reset too, so
                    // the next nonzero reading counts as progress.
                    if (present_count == 0)
                    {
                        count_zero++;
                        present_count = last_count = 0;
                        minutes_elapsed = 0;
                        if (count_zero > 2)
                        {
                            restartPrograms();
                            count_zero = 0;
                        }

                    }
                    else if (present_count <= last_count) // if present count stops increasing for a few minutes, restart the program
                    {
                        // With last_count at 40 and readings 40, 40, 40, minutes_elapsed reaches 3
                        // on the third reading and triggers a restart. The restart sets it back to
                        // 0 before the log line is written.
                        minutes_elapsed++;
                        Console.WriteLine("Minutes Elapsed since last update " + minutes_elapsed.ToString());
                        if (minutes_elapsed > 2)
                        {
                            restartPrograms();
                            logfile("Restarting Programs");
                        }
                    }
                    else
                    {
                        // A rising counter clears both stall counters and becomes the new
                        // baseline.
                        minutes_elapsed = 0;
                        last_count = present_count;
                        count_zero = 0;
                    }

                    if (internetCount >= 2)
                    {
                        // reboot the computer if internet is gone and the last log entry is more than 15 minutes old
                        try
                        {
                            Console.WriteLine("Checking to see if its been 15 minutes");
                            string line;
                            string thisLine = "";
                            // Reads to the end so that thisLine holds the last log entry.
                            StreamReader sr = new StreamReader("log_watchdog.txt");
                            while ((line = sr.ReadLine()) != null)
                            {
                                thisLine = line;
                            }
                            sr.Close();
                            if (thisLine.Length > 2)
                            {
                                // logfile writes the time and date before " - ", so the first
                                // piece holds the timestamp with a trailing space.
                                string[] words = thisLine.Split('-');

                                DateTime timer = DateTime.Parse(words[0]);
                                TimeSpan diff1 = DateTime.Now - timer;
                                // Together these hold only when at least 16 whole minutes have
                                // passed: a gap of 15:59 gives Minutes 15 and no reboot.
                                if (diff1.Hours > 0 || diff1.Minutes > 15 || diff1.Days > 0)
                                {
                                    // Logging first makes this the newest entry, so the next
                                    // reboot needs another 16 minutes of outage.
                                    logfile("Restart Computer");
                                    // Restarts the machine at once, forcing running programs to
                                    // close.
                                    Process.Start("shutdown", "/r /f /t 0");
                                }

                            }
                        }
                        catch (Exception e2)
                        {
                            Console.WriteLine("Error in wifi restart " + e2.Message);
                        }
                    }

                }
                catch (Exception)
                {
                    // A missing pid file, a non-numeric counter and other failures in the pass
                    // count as stalled minutes, sharing minutes_elapsed with the stall branch.
                    Console.WriteLine("File IO Exception");
                    minutes_elapsed++;
                    if (minutes_elapsed > 2)
                    {
                        restartPrograms();
                    }
                }
            }
        }
        static void restartPrograms()
        {
            // Kills every process whose name begins with either prefix; the match is
            // case-sensitive.
            Process[] runningProcesses = Process.GetProcesses();

            Console.WriteLine("Restarting the programs");
            foreach (Process thisProc in runningProcesses)
            {
                try
                {
                    if (thisProc.ProcessName.StartsWith("Skype"))
                    {
                        thisProc.Kill();
                    }
                    if (thisProc.ProcessName.StartsWith("IxraVel"))
                    {
                        Console.WriteLine("Killing {0}", thisProc.ProcessName);
                        thisProc.Kill();
                    }
                }
                catch (Exception)
                {
                    // A process that has already exited or may not be killed is passed over.
                }
            }

            try
            {
                using (Process run_prog = new Process())
                {
                    // If this program cannot be started, the watchdog exits with -1 after ten
                    // seconds rather than running the loop without it.
                    run_prog.StartInfo.FileName = "c:\\program files\\skype\\phone\\skype.exe";
                    run_prog.Start();
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Cannot find Skype. Error Starting it");
                System.Threading.Thread.Sleep(10000);
                System.Environment.Exit(-1);
            }

            // start Ixravel Application
            try
            {
                // Waits ten seconds before and after starting the application. Disposing the
                // Process object does not stop the launched program.
                System.Threading.Thread.Sleep(10000);
                using (Process selmeto_app_process = new Process())
                {
                    selmeto_app_process.StartInfo.FileName = "C:\\Program Files\\IxravelRobotApplication\\IxraVel_Robot_Application.exe";                    
                    selmeto_app_process.StartInfo.WorkingDirectory = "C:\\Program Files\\IxravelRobotApplication\\";
                    selmeto_app_process.Start();
                    System.Threading.Thread.Sleep(10000);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Cannot Start Ixravel " + ex.Message);
                System.Threading.Thread.Sleep(10000);
                System.Environment.Exit(-1);
            }
            // Clearing the counters gives the relaunched application a fresh baseline, so its
            // first readings are not compared with the old counter.
            count_zero = minutes_elapsed = last_count = present_count = 0;
        }
        static void logfile(string message)
        {
            using (StreamWriter w = File.AppendText("log_watchdog.txt"))
            {
                // The " - " separator is what Main splits on to recover the timestamp of the last
                // entry.
                w.WriteLine(DateTime.Now.ToLongTimeString() + " " + DateTime.Now.ToLongDateString() + " - " + message);
                w.Close();
            }
        }
    }
}
