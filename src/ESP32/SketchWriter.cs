/*
 * Flashes an ESP32 by running esptool.exe, found under RootDir, as a hidden child process against
 * a serial port and the bin files of a built sketch. A caller sets RootDir and, if wanted,
 * WriteConsole, then awaits Write. Write checks the paths, builds the tool's arguments with
 * GetCmdParams, streams each stdout and stderr line to WriteConsole, and sets WriteResult from the
 * exit code. Errors are caught and printed inside Write, so callers learn the outcome only from
 * WriteResult. KillProcess is a separate static helper for ending processes by name.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Text;

namespace ESP32
{
    public class SketchWriter : IDisposable
    {
        /// <summary>
        /// Relative to RootDir; GetCmdPath joins the two with the tool's file name.
        /// </summary>
        protected const string ESP_TOOL_DIR = @"esp32\tools\esptool_py\3.0.0";
        /// <summary>
        /// Tries to kill every process with the given name, and a failure on one is printed while
        /// the rest are still tried. It returns true in every case, including when no process
        /// matched.
        /// </summary>
        public static bool KillProcess(string processName)
        {
            Process[] procs = Process.GetProcessesByName(processName);
            if (procs.Length > 0)
            {
                foreach (Process p in procs)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[EXCEPTION] {0}", ex.Message);
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Set to false at the start of each Write and to true only when esptool exits with code 0;
        /// any exception or nonzero exit leaves it false.
        /// </summary>
        public bool WriteResult { set; get; }

        public string RootDir { get; set; } = string.Empty;

        #region IDisposable Support
        private bool disposedValue = false;

        public SketchWriter()
        {
        }

        /// <summary>
        /// Only marks the object disposed; nothing is held, so repeated calls do nothing more.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

        private string GetCmdPath(string root_dir, string tool_dir)
        {
            // Unquoted: ProcessStartInfo takes the file name as it is, spaces included.
            return Path.Combine(root_dir, tool_dir, "esptool.exe");
        }

        /// <summary>
        /// Builds one argument string for esptool write_flash. After the fixed options, each Append
        /// ends with an address that belongs to the file in the next Append. This gives the
        /// address-file pairs 0xe000 boot_app0.bin, 0x1000 bootloader, 0x10000 application and
        /// 0x8000 partition table. bin_file_path is a prefix without extension: for C:\build\blink
        /// the files are C:\build\blink.ino.bootloader.bin, blink.ino.bin and
        /// blink.ino.partitions.bin. Double quotes are stripped from the port name so it stays one
        /// quoted argument, and a null port gives an empty one.
        /// </summary>
        private string GetCmdParams(string port_name, string root_dir, string bin_file_path)
        {
            const string ESP32_VERSION = "2.0.0";
            const string V1_0_5_VERSION = "1.0.5";

            string version = ESP32_VERSION; // Default Version

            // ESP32 tools root dir
            // With the default version this resolves to e.g.
            // RootDir\esp32\hardware\esp32\2.0.0\tools.
            string esp32_tools_dir = string.Format(@"esp32\hardware\esp32\{0}\tools", version);

            // compile maked bin files from temporary directory.
            StringBuilder cmd_params = new StringBuilder();

            // Set chip
            cmd_params.Append(" --chip esp32");

            // Set port
            cmd_params.Append(string.Format(" --port \"{0}\"", (port_name ?? string.Empty).Replace("\"", string.Empty)));

            // Set Baudrate
            cmd_params.Append(" --baud 921600");

            // Set reset mode before writing
            cmd_params.Append(" --before default_reset");

            // Set write and hard reset option for run user program after write.
            cmd_params.Append(" --after hard_reset write_flash -z");

            // Set flash mode
            cmd_params.Append(" --flash_mode dio");

            // Set flash frequency
            cmd_params.Append(" --flash_freq 80m");

            // Set flash size detect
            cmd_params.Append(" --flash_size detect 0xe000");

            // Paths are quoted so spaces do not split them; this image comes from the tools
            // directory under RootDir, not from the sketch's build output.
            cmd_params.Append(string.Format(@" ""{0}\{1}\{2}"" 0x1000", root_dir, esp32_tools_dir, @"partitions\boot_app0.bin"));
            if (version == V1_0_5_VERSION)
            {
                cmd_params.Append(string.Format(@" ""{0}\{1}\{2}"" 0x10000", root_dir, esp32_tools_dir, @"sdk\bin\bootloader_qio_80m.bin"));
            }
            else
            {
                // The bootloader image is taken from the sketch's own build output, beside its
                // .ino.bin file.
                cmd_params.Append(string.Format(@" ""{0}.ino.bootloader.bin"" 0x10000", bin_file_path));
            }
            cmd_params.Append(string.Format(@" ""{0}.ino.bin"" 0x8000", bin_file_path));
            cmd_params.Append(string.Format(@" ""{0}.ino.partitions.bin""", bin_file_path));

            return cmd_params.ToString();
        }

        /// <summary>
        /// Returns true only when both the application image and the partition table image exist
        /// for the prefix, for example blink.ino.bin and blink.ino.partitions.bin.
        /// </summary>
        private bool ExistsBinFiles(string bin_file_path)
        {
            string bin_file = string.Format(@"{0}.ino.bin", bin_file_path);
            string partitions_bin_file = string.Format(@"{0}.ino.partitions.bin", bin_file_path);

            // Arduinoで生成されるファインルが存在しているかどうか
            if(!File.Exists(bin_file))
            {
                return false;
            }
            // Arduinoで生成されるファインルが存在しているかどうか
            if (!File.Exists(partitions_bin_file))
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Validation failures throw inside the try and land in the catch, which prints the
        /// message. The method then still prints "Write end" and returns normally with WriteResult
        /// false.
        /// </summary>
        public async Task Write(string port_name, string bin_file_path)
        {
            Console.WriteLine("Write start");
            try
            {
                WriteResult = false;
                if (string.IsNullOrEmpty(this.RootDir))
                {
                    throw new NullReferenceException("RootDir string is null or empty.");
                }

                // Check root dir exists
                if (!Directory.Exists(this.RootDir))
                {
                    throw new Exception("RootDir is not exists.");
                }

                // FileInfo splits the prefix into directory and name, and rejoining them gives an
                // absolute path even when bin_file_path was relative, resolved against the current
                // directory.
                FileInfo bin_file_path_file_info = new FileInfo(bin_file_path);
                // ファイル名
                string file_name = bin_file_path_file_info.Name;

                // 指定ファイルのディレクトリ
                string bin_file_dir = bin_file_path_file_info.Directory.FullName;
                // Check bin path directory exists
                if (!Directory.Exists(bin_file_dir))
                {
                    throw new Exception("Bin file directory is not exists.");
                }

                // フルパス+ファイル名
                string full_bin_file_path = Path.Combine(bin_file_dir, file_name);
                if (!ExistsBinFiles(full_bin_file_path))
                {
                    throw new Exception("bin_file_path is not exists.");
                }

                // exe file name
                string cmd = GetCmdPath(this.RootDir, ESP_TOOL_DIR);

                // Command line parameters
                string cmd_params = GetCmdParams(port_name, this.RootDir, full_bin_file_path);
                Console.WriteLine(cmd_params);

                // The using block disposes the Process only after the exit code has been read.
                using (Process cmd_proc = new Process())
                {
                    // Shell execution has to be off for the streams to be redirected; output is
                    // then read by the two handlers below.
                    cmd_proc.StartInfo = new ProcessStartInfo(cmd, cmd_params)
                    {
                        // Command shell
                        UseShellExecute = false,

                        // Input redirect
                        RedirectStandardInput = true,

                        // Output redirect
                        RedirectStandardOutput = true,

                        // Error redirect
                        RedirectStandardError = true,

                        // No command shell console.
                        CreateNoWindow = true
                    };
                    cmd_proc.EnableRaisingEvents = true;
                    cmd_proc.ErrorDataReceived += new DataReceivedEventHandler(ErrorCommandDataReceived);
                    cmd_proc.OutputDataReceived += new DataReceivedEventHandler(OutputCommandDataReceived);
                    cmd_proc.Start();

                    // The asynchronous reads can begin only after Start. From here on, the
                    // handlers run on pool threads while Write keeps polling.
                    cmd_proc.BeginErrorReadLine();
                    cmd_proc.BeginOutputReadLine();

                    // Task.Delay polls every 100 ms without blocking the calling thread while the
                    // tool runs.
                    while (!cmd_proc.HasExited)
                    {
                        await Task.Delay(100);
                    }
                    // Waits, off this thread, until the handlers have had the tool's last lines.
                    await Task.Run(() => cmd_proc.WaitForExit());

                    if (cmd_proc.ExitCode == 0)
                    {
                        // Success
                        WriteResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            Console.WriteLine("Write end");
        }

        /// <summary>
        /// stderr goes to the same sink as stdout, so the caller cannot tell them apart. Null Data
        /// marks the end of the stream, and it and blank lines are dropped.
        /// </summary>
        private void ErrorCommandDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                WriteLineConsole(e.Data);
            }
        }

        private void OutputCommandDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!String.IsNullOrEmpty(e.Data))
            {
                WriteLineConsole(e.Data);
            }
        }

        /// <summary>
        /// WriteConsole receives each line with a newline appended, and with no delegate set the
        /// output is discarded. It is called from the process reading threads, so a UI handler may
        /// need to marshal to its own thread.
        /// </summary>
        public delegate void WriteConsoleDelegate(string str);
        private WriteConsoleDelegate _write_console = null;
        public WriteConsoleDelegate WriteConsole
        {
            get
            {
                return _write_console;
            }
            set
            {
                _write_console = value;
            }
        }

        private void WriteLineConsole(string str)
        {
            if (WriteConsole != null)
            {
                WriteConsole(str + Environment.NewLine);
            }
        }
    }
}
