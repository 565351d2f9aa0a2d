/*
 * Copies files between two machines over TCP, one connection per file. The sender writes the bare
 * file name followed by '#', waits for the receiver's short text reply, and on "send" streams the
 * file bytes, then closes the socket, which is how the receiver knows the file has ended. The
 * receiver listens on a port, hands each accepted connection to its own task, checks the name
 * against its current directory, writes into a temporary file and renames it once the stream ends.
 * Command-line arguments fill the prompts in order: the mode, then the path and server for the
 * sender, or the port for the receiver.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        string transferMode = null;
        // An unrecognised mode prompts again; an argument is only read on the first pass, after
        // that the mode is typed. An exception from either side ends the program after one pause.
        while (true)
        {
            Console.Write("Transfer mode (Send / Recieve): ");
            if (args.Length > 0 && transferMode == null)
            {
                transferMode = args[0].Trim().ToLower();
                Console.WriteLine(transferMode);
            }
            else
            {
                transferMode = Console.ReadLine().Trim().ToLower();
            }
            
            try
            {
                if (transferMode == "send" || transferMode == "s")
                {
                    Main_Sender(args);
                    break;
                }
                else if (transferMode == "recieve" || transferMode == "receive" || transferMode == "r")
                {
                    Main_Reciever(args);
                    break;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("\nAn error occurred: " + ex.Message);
                Console.WriteLine("\nReview the error and try again, or press any key to exit...");
                Console.ReadLine();
                break;
            }
        }
    }

    static void Main_Sender(string[] args)
    {
        // Each prompt value starts as null, so its argument is used once and any retry reads the
        // console instead; the loop repeats until the path names an existing file or directory.
        string FileOrDirectory = null;
        do
        {
            
            Console.Write("File or directory path: ");
            if (args.Length > 1 && FileOrDirectory == null)
            {
                FileOrDirectory = args[1].Trim();
                Console.WriteLine(FileOrDirectory);
            }
            else
            {
                FileOrDirectory = Console.ReadLine().Trim();
            }
            
        } while ((!File.Exists(FileOrDirectory)) && (!Directory.Exists(FileOrDirectory)));
        string upload_server = null;
        // Only the count of colon-separated parts is checked. "host:8080" passes, while "host" or
        // "::1" (three parts) is asked for again. A non-numeric port passes here, then fails in
        // int.Parse, which Main reports.
        do
        {
            Console.Write("Upload server (ip:port) MUST BE RUNNING: ");
            if (args.Length > 2 && upload_server == null)
            {
                upload_server = args[2].Trim().ToLower();
                Console.WriteLine(upload_server);
            }
            else
            {
                upload_server = Console.ReadLine().Trim().ToLower();
            }
            
        } while (upload_server.Split(':').Length != 2);
        Console.WriteLine("");
        // The path has passed the check above as one or the other, so a file takes only this
        // branch and a directory only the next one.
        if (File.Exists(FileOrDirectory) || !Directory.Exists(FileOrDirectory))
        {
            SendFile(upload_server, FileOrDirectory);
        }
        if (!File.Exists(FileOrDirectory) || Directory.Exists(FileOrDirectory))
        {
            // Directory.GetFiles lists only the files directly inside the folder, so subfolders
            // are not sent; each file gets its own connection and reply.
            foreach (string file in Directory.GetFiles(FileOrDirectory))
            {
                SendFile(upload_server, file);
            }
        }
        // Passing exactly four arguments skips the closing pause; the fourth value itself is never
        // read.
        if (args.Length != 4)
        {
            Console.WriteLine("\nDone. Press any key to exit...");
            Console.ReadLine();
        }

    }

    /// <summary>
    /// Any failure here, such as an unresolved host or a refused connection, throws out to Main,
    /// which ends the run, so later files in a folder are not tried.
    /// </summary>
    static void SendFile(string upload_server, string filename)
    {
        // Only the first address the host resolves to is tried.
        IPAddress ipAddress = Dns.GetHostAddresses(upload_server.Split(':')[0])[0];
        using (Socket client = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp))
        {
            client.Connect(new IPEndPoint(ipAddress, int.Parse(upload_server.Split(':')[1])));
            // Only the bare name is sent, so the receiver saves the file under its own current
            // directory; the '#' marks where the name ends.
            client.Send(Encoding.UTF8.GetBytes(Path.GetFileName(filename) + "#"));
            
            byte[] respBuffer = new byte[1024];
            // The receiver answers with "send" or a short reason. One Receive of up to 1024 bytes
            // takes that reply.
            int respLength = client.Receive(respBuffer);
            string response = Encoding.UTF8.GetString(respBuffer, 0, respLength).Trim();
            
            if (response != "send")
            {
                Console.WriteLine("Skipping: " + filename + " (" + response + ")");
                return;
            }
            
            using (FileStream fs = File.OpenRead(filename))
            {
                int numBytesRead;
                byte[] buffer = new byte[4096];
                Console.WriteLine("Uploading: " + filename);
                while ((numBytesRead = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // No length is sent ahead. Leaving the using block closes the socket, and that
                    // close ends the receiver's read loop.
                    client.Send(buffer, numBytesRead, SocketFlags.None);
                }
            }
        }
    }

    static void Main_Reciever(string[] args)
    {
        // In this mode args[1] is the port, not a path. A non-numeric value throws from int.Parse,
        // and Main then ends the program.
        Console.Write("Recieve on Port: ");
        int port;
        if (args.Length > 1)
        {
            port = int.Parse(args[1]);
            Console.WriteLine(port);
        }
        else
        {
            port = int.Parse(Console.ReadLine());
        }
        TcpListener listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        Console.WriteLine("\nTo receive files or folders from other senders,\nhave the requested data get sent to one of the following:\n");
        // Only this host's IPv4 addresses are listed as targets, although the listener accepts on
        // every interface.
        foreach (var address in Dns.GetHostAddresses(Dns.GetHostName()))
        {
            if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                Console.WriteLine(address.ToString() + ":" + port);
            }
        }
        Console.WriteLine("");

        // The loop has no exit, so the receiver runs until the process is stopped. A failed accept
        // is printed, and the next connection is awaited.
        while (true)
        {
            try
            {
                // This blocks until a client connects
                var client = listener.AcceptTcpClient();
                // Each client runs on its own thread-pool task, so several files can arrive at
                // once.
                Task.Run(() => HandleClient(client));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
            }
        }
    }

    static void HandleClient(TcpClient client)
    {
        NetworkStream stream = null;
        FileStream fs = null;
        string tempFileName = null;
        
        try
        {
            stream = client.GetStream();
            // Any gap over one second between reads throws an IOException. The partial temp file is
            // then deleted in finally, so the same name can be sent again.
            stream.ReadTimeout = 1000;

            string filename = ReadFileName(stream);
            Console.Write("Request to recieve '" + filename + "' ");

            char[] invalidFileNameChars = Path.GetInvalidFileNameChars();

            bool validName = true;
            // Accept only names that are not empty or made up only of dots, and that contain no
            // character invalid in a file name.
            if (filename.Trim(new char[] { '.' }) == string.Empty)
            {
                validName = false;
            }
            else
            {
                foreach (char c in filename)
                {
                    if (Array.IndexOf(invalidFileNameChars, c) >= 0)
                    {
                        validName = false;
                        break;
                    }
                }
            }

            if (!validName)
            {
                Console.WriteLine("Denied, bad file name.");
                // A refusal goes out as plain text, which the sender prints as the reason. The
                // connection then closes without the body being read.
                byte[] denyMessage = Encoding.ASCII.GetBytes("bad file name");
                stream.Write(denyMessage, 0, denyMessage.Length);
                client.GetStream().Close();
                return;
            }

            // The suffix is appended to the full name, so "report.pdf" becomes
            // "report.pdf.bfr_temp".
            tempFileName = filename + ".bfr_temp";
            
            // Checking the temp name too refuses a name whose transfer is running.
            if (File.Exists(filename) || File.Exists(tempFileName))
            {
                Console.WriteLine("Denied, file already exists.");
                byte[] denyMessage = Encoding.ASCII.GetBytes("file already exists");
                stream.Write(denyMessage, 0, denyMessage.Length);
                client.GetStream().Close();
                return;
            }

            byte[] acceptMessage = Encoding.ASCII.GetBytes("send");
            stream.Write(acceptMessage, 0, acceptMessage.Length);
            Console.WriteLine("Allowed, saving...");

            fs = new FileStream(tempFileName, FileMode.Create, FileAccess.Write);
            
            byte[] buffer = new byte[1024];
            int numBytesRead;
            // Read returns 0 only once the sender closes its socket, which marks the end of the
            // file.
            while ((numBytesRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                fs.Write(buffer, 0, numBytesRead);
            }
            
            // The stream must be closed before File.Move, because the open write handle would
            // block the rename. Clearing fs keeps the whole file if the rename fails.
            fs.Close();
            fs = null;
            File.Move(tempFileName, filename);
        }
        catch (IOException ex)
        {
            Console.WriteLine("Timeout or read error: " + ex.Message);
        }
        catch (Exception ex)
        {
            Console.WriteLine("Error: " + ex.Message);
        }
        finally
        {
            // fs is still set only when the body was not fully written and closed, so this removes
            // the partial temp file.
            if (fs != null)
            {
                fs.Dispose();
                File.Delete(tempFileName);
            }
            
            if (stream != null)
                stream.Close();
                
            // The client is closed on every path, refusals included.
            client.Close();
        }
    }

    /// <summary>
    /// Each one-byte Read is bound by the one-second timeout set by the caller. If the stream ends
    /// before a '#', the bytes read so far are returned, possibly as an empty name, which
    /// HandleClient then refuses.
    /// </summary>
    static string ReadFileName(NetworkStream stream)
    {
        MemoryStream nameBytes = new MemoryStream();
        byte[] buffer = new byte[1];
        while (true)
        {
            // Read one byte at a time so no file bytes after the '#' are pulled out of the stream.
            // The bytes are decoded as UTF-8 once the whole name is in, as the sender encodes it.
            int read = stream.Read(buffer, 0, 1);
            
            if (read == 0 || buffer[0] == '#')
                break;
                
            nameBytes.WriteByte(buffer[0]);
        }
        return Encoding.UTF8.GetString(nameBytes.ToArray());
    }
}
