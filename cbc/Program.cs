/*
 * Command-line controller for a Windows service named "Cowbell" and its account store. The first
 * argument picks the action, compared case-insensitively. create-account adds a row to the
 * "accounts" table. qm sends a text message over TCP to localhost port 2999. quit can send that
 * message and then stops the running service, while start and restart change the service state
 * through ServiceController. With no arguments it only prints the service's current status. Most
 * failures are caught and either printed or ignored.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Data;
using Brarelor.Cowbell;
using System.Reflection;
using System.IO;

namespace cbc
{
    class CowbellControl
    {
        static void Main(string[] args)
        {
            if (args.Length >= 1)
            {
                if (args[0].ToLower() == "create-account")
                {
                    // Needs the verb plus four values, so at least five arguments; any arguments
                    // after the fifth are ignored.
                    if (args.Length > 4)
                    {
                        string username = args[1];
                        string password = args[2];
                        string level = args[3];
                        string email = args[4];

                        Console.WriteLine("Username: " + username);
                        Console.WriteLine("Password: " + password);
                        Console.WriteLine("Level: " + level);
                        Console.WriteLine("Email: " + email);

                        try
                        {
                            // The level text is matched to a CowbellUserLevel member name ignoring
                            // case, and Enum.Parse also accepts a numeric string. An unknown name
                            // throws, and the catch below prints the error before anything is
                            // saved.
                            CowbellUserLevel cowbellLevel = (CowbellUserLevel)Enum.Parse(typeof(CowbellUserLevel), level, true);

                            // The store is resolved from the executable's own folder rather than
                            // the working directory, so every run reads the same Data folder.
                            string appPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                            string dataPath = Path.Combine(appPath, "Data");

                            CowbellStorageManager storageMgr = new CowbellStorageManager("cowbell", dataPath);
                            DataTable accounts = storageMgr.GetRecords("accounts");
                            // Column order must match the "accounts" table: id, username,
                            // password hash, an empty string, creation time, numeric level, email; 0 is
                            // passed as the id.
                            accounts.Rows.Add(new object[] { 0, username, CowbellUserManager.HashPassword(password), "", DateTime.Now, (int)cowbellLevel, email });
                            // The appended row exists only in the in-memory table until this call
                            // writes the whole table back through the same manager.
                            storageMgr.SaveRecords("accounts", accounts);

                            Console.WriteLine("Account Created.");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Not enough parameters.  Usage: cbc create-account username password level email");
                    }
                }

                if (args[0].ToLower() == "qm")
                {
                    // Only args[1] is sent, so a message containing spaces must be quoted to
                    // arrive whole. With no message this branch does nothing and prints nothing.
                    if (args.Length > 1)
                    {
                        Console.WriteLine("Setting Quit Message...");

                        try
                        {
                            TcpClient client = new TcpClient();
                            client.Connect("localhost", 2999);
                            // ASCII encoding turns non-ASCII characters into '?'. The connection
                            // is closed after a single Send, and no reply is read.
                            client.Client.Send(Encoding.ASCII.GetBytes(args[1]));
                            client.Close();
                        }
                        catch
                        {
                            Console.WriteLine("Unable to set Quit Message.");
                        }
                    }
                }

                if (args[0].ToLower() == "quit")
                {
                    try
                    {
                        // The outer empty catch swallows any failure here, such as a missing
                        // service, so quit can end silently.
                        ServiceController sc = new ServiceController("Cowbell");

                        if (sc.Status == ServiceControllerStatus.Running)
                        {
                            // The optional message is sent before Stop, while the service is still
                            // running and able to receive it.
                            if (args.Length > 1)
                            {
                                Console.WriteLine("Setting Quit Message...");
                                try
                                {
                                    TcpClient client = new TcpClient();
                                    client.Connect("localhost", 2999);
                                    client.Client.Send(Encoding.ASCII.GetBytes(args[1]));
                                    client.Close();
                                }
                                catch
                                {
                                    Console.WriteLine("Unable to set Quit Message.");
                                }
                            }

                            Console.WriteLine("Stopping Cowbell Service...");
                            try
                            {
                                sc.Stop();
                                // If the service is not Stopped within 30 seconds, WaitForStatus
                                // throws. The catch below prints that error, and the polling loop
                                // and success message are skipped.
                                sc.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 30));

                                // Checks Status up to 25 times, sleeping 5 seconds after each
                                // check that is not Stopped, and errors reading Status are
                                // ignored. The loop therefore waits at most about 125 seconds, and
                                // because WaitForStatus has already returned, it usually breaks on
                                // the first pass.
                                for (int s = 0; s < 25; s++)
                                {
                                    try
                                    {
                                        if (sc.Status == ServiceControllerStatus.Stopped)
                                            break;
                                    }
                                    catch { }
                                    Thread.Sleep(5000);
                                }

                                Console.WriteLine("Cowbell Service Stopped.");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.Message);
                            }
                        }
                        else
                        {
                            Console.WriteLine("Cowbell status is currently " + sc.Status.ToString() + ".  Cowbell cannot be shut down in this state.");
                        }
                    }
                    catch { }
                }
                if (args[0].ToLower() == "start")
                {
                    ServiceController sc = new ServiceController("Cowbell");

                    // A start is only attempted from Stopped or Paused; any other state, such as
                    // Running or StartPending, is reported instead.
                    if ((sc.Status == ServiceControllerStatus.Stopped) || (sc.Status == ServiceControllerStatus.Paused))
                    {
                        Console.WriteLine("Starting Cowbell Service...");
                        try
                        {
                            // Start returns without waiting for Running, so the message that
                            // follows only means the request was accepted.
                            sc.Start();
                            Console.WriteLine("Cowbell Service Started.");
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    else
                    {
                        Console.WriteLine("Cowbell status is currently " + sc.Status.ToString() + ".  Cowbell can not be started in this state.");
                    }
                }

                if (args[0].ToLower() == "restart")
                {
                    ServiceController sc = new ServiceController("Cowbell");

                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        Console.WriteLine("Stopping Cowbell Service...");
                        // Stop is requested without waiting, so the Start attempts below can fail
                        // while the service is still stopping; the retry loop covers that.
                        sc.Stop();

                        Console.WriteLine("Starting Cowbell Service...");
                        // Makes up to 5 attempts. Each attempt calls Start and then waits up to 30
                        // seconds for Running, and any failure is swallowed and followed by a
                        // 30-second sleep. In the worst case that is about 60 seconds per attempt,
                        // roughly 5 minutes in total, with no final message printed either way.
                        for (int s = 0; s < 5; s++)
                        {

                            try
                            {
                                sc.Start();
                                sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 30));

                                if (sc.Status == ServiceControllerStatus.Running)
                                    break;
                            }
                            catch { }
                            Thread.Sleep(30000);
                            
                        }
                    }
                    else
                    {
                        Console.WriteLine("Cowbell status is currently " + sc.Status.ToString() + ".  Cowbell can not be restarted in this state.");
                    }
                }
            }
            else
            {
                // Without arguments the tool makes no change and only reports the status.
                ServiceController sc = new ServiceController("Cowbell");
                Console.WriteLine("Cowbell Service Status: " + sc.Status.ToString());
            }
        }
    }
}
