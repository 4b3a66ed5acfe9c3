/*
 * Command-line tool that loads a configuration file and, for the two configured items "FirstDisk"
 * and "SecondDisk", either builds disk images or runs one of three secondary modes chosen by an
 * optional second argument. Main resolves the config path, reads the resource root from it, and
 * then hands the config, root and a shared Log to per-item helpers. Each helper reads its settings
 * from the config under ResImageMaker/Res/<item>. Images are built either by running an external
 * mkcramfs.exe when fsType is CRAMFS, or in-process through FatImageCreator. Exceptions that reach
 * Main are shown in a message box and written to err.txt.
 */
using System;

namespace ResImageMaker
{
    /// <summary>
    /// The values double as indexes into Log.logColors, so their order must match that array; a new
    /// level without a matching color makes write throw IndexOutOfRangeException.
    /// </summary>
    public enum LogLevel
    {
        Normal,                     
        Warnning,                   
        Error                       
    }

    public class Log
    {
        /// <summary>
        /// One color per LogLevel, indexed by the enum's integer value: Normal (0) is dark green,
        /// Warnning (1) dark yellow, Error (2) red.
        /// </summary>
        private ConsoleColor[] logColors = new ConsoleColor[] { ConsoleColor.DarkGreen, ConsoleColor.DarkYellow, ConsoleColor.Red };

        /// <summary>
        /// Switches the console color only for this one line and then puts back the color that was
        /// active before, so later plain Console output keeps its usual look.
        /// </summary>
        public void write(String msg, LogLevel level)
        {
            ConsoleColor old = Console.ForegroundColor;
            Console.ForegroundColor = logColors[(int)level];
            Console.WriteLine(msg);
            Console.ForegroundColor = old;
        }

        /// <summary>
        /// Plain messages are logged at Normal level, in dark green.
        /// </summary>
        public void write(String msg)
        {
            write(msg, LogLevel.Normal);
        }
    }

    /// <summary>
    /// Instances carry only the Log; every operation is a static method that receives that Log as a
    /// parameter.
    /// </summary>
    class ResImageMaker
    {
        private Log _log;
        public Log log
        {
            get
            {
                return _log;
            }
        }

        public ResImageMaker()
        {
            _log = new Log();
        }

        /// <summary>
        /// args[0] is the config file and args[1], if present, selects a mode; only an exact,
        /// case-sensitive match of -query, -filesinfo or -cmp changes behaviour.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                ResImageMaker maker = new ResImageMaker();

                //检查参数个数
                if (args.Length < 1)
                {
                    maker.log.write("should receive one parameter of config file!", LogLevel.Error);
                    paramExplain(maker.log);
                    return;
                }

                //检查配置文件是否存在
                string configPath = args[0];
                // A path with no colon has no drive letter, so it is resolved against the current
                // directory; for example "..\cfg\a.xml" run from C:\work\tool becomes
                // C:\work\cfg\a.xml.
                if (!configPath.Contains(":"))      //搜索目录是不是绝对目录，不是则需要添加或替换
                {
                    configPath = getFullPathWithoutDot(Environment.CurrentDirectory, args[0]);
                }

                if (!System.IO.File.Exists(configPath))
                {
                    String err = String.Format("config file not exist: {0}", configPath);
                    maker.log.write(err, LogLevel.Error);
                    return;
                }

                //加载配置文件
                Configuration.Config config = new Configuration.Config();
                if (!config.load(configPath))
                {
                    maker.log.write("load config file failed!", LogLevel.Error);
                    return;
                }

                // The root attribute is resolved against the config file's own folder, not the
                // current directory; with config C:\p\cfg.xml and root ".\res" the result is
                // C:\p\res, and an empty root leaves C:\p.
                string resRoot = config.getConfigAttributeValue("root", new string[] { "ResImageMaker", "Res" });
                string resDir = System.IO.Path.GetDirectoryName(configPath);
                resDir = getFullPathWithoutDot(resDir, resRoot);

                // Both items must be queried successfully before anything is shown; the first
                // failure shows an error box and ends the run without querying the second item.
                if(args.Length > 1 && args[1].Equals("-query"))
                {
                    //query image size
                    long firstDisk, secondDisk;
                    Boolean isSuccess = queryImageSize(config, resDir, "FirstDisk", maker.log, out firstDisk);
                    if (!isSuccess)
                    {
                        System.Windows.Forms.MessageBox.Show("Query image size error!");
                        return;
                    }
                    isSuccess = queryImageSize(config, resDir, "SecondDisk", maker.log, out secondDisk);
                    if (!isSuccess)
                    {
                        System.Windows.Forms.MessageBox.Show("Query image size error!");
                        return;
                    }
                    String msg = String.Format("Query image size result:\n DiskA size: {0} kb \n DiskB size: {1} kb", firstDisk, secondDisk);
                    System.Windows.Forms.MessageBox.Show(msg);
                    return;
                }

                // The two items are handled independently, so a failure on FirstDisk does not skip
                // SecondDisk; a failure shows no message at all.
                if (args.Length > 1 && args[1].Equals("-filesinfo"))
                {
                    //save files infomation
                    if (saveCurFilesInfo(config, resDir, "FirstDisk", maker.log))
                    {
                        String msg = String.Format("Current \\A Files Info saved!");
                        System.Windows.Forms.MessageBox.Show(msg);
                    }

                    if (saveCurFilesInfo(config, resDir, "SecondDisk", maker.log))
                    {
                        String msg = String.Format("Current \\B Files Info saved!");
                        System.Windows.Forms.MessageBox.Show(msg);
                    }
                    return;
                }

                // Any nonzero result from compareFilesInfo counts as a change for that item; zero
                // shows nothing.
                if (args.Length > 1 && args[1].Equals("-cmp"))
                {
                    //cmp info
                    if(compareFilesInfo(config, resDir, "FirstDisk", maker.log) != 0)
                    {
                        String msg = String.Format("Current \\A Files changed, see log file!");
                        System.Windows.Forms.MessageBox.Show(msg);
                    }

                    if (compareFilesInfo(config, resDir, "SecondDisk", maker.log) != 0)
                    {
                        String msg = String.Format("Current \\B Files changed, see log file");
                        System.Windows.Forms.MessageBox.Show(msg);
                    }
                    return;
                }

                //创建镜像
                if (!makeImage(config, resDir, "FirstDisk", maker.log))
                    return;

                //创建镜像
                if (!makeImage(config, resDir, "SecondDisk", maker.log))
                    return;

                // Reached only when both makeImage calls returned true; SecondDisk is built only
                // after FirstDisk succeeds, and an unrecognised second argument also ends up on
                // this build path.
                maker.log.write("\nRes Image make success!");
            }
            catch (Exception ex)
            {
                // Catches failures from any mode, including path and config errors; the report is
                // shown first, and err.txt is written relative to the current directory only after
                // the box is closed.
                System.Text.StringBuilder errInfo = new System.Text.StringBuilder();
                errInfo.AppendLine("Exception Information:");
                errInfo.AppendLine(String.Format("  Type: {0}", ex.ToString()));
                errInfo.AppendLine(String.Format("  Message: {0}", ex.Message));
                errInfo.AppendLine(String.Format("  HelpLink: {0}", ex.HelpLink));
                errInfo.AppendLine(String.Format("  Source: {0}", ex.Source));
                errInfo.AppendLine(String.Format("  StackTrace: {0}", ex.StackTrace));
                errInfo.AppendLine(String.Format("  TargetSite: {0}", ex.TargetSite));

                System.Windows.Forms.MessageBox.Show(errInfo.ToString());
                System.IO.File.WriteAllText("err.txt", errInfo.ToString());
            }
        }

        /// <summary>
        /// Printed when no config path is given; it describes only the config argument, not the
        /// mode switches.
        /// </summary>
        static void paramExplain(Log log)
        {
            String explain = "cmd mode: ResImageMaker configFile\n";
            explain += "option:\n";
            explain += "\tconfigFile: the config file path.";
            log.write(explain);
        }

        /// <summary>
        /// Receives both stdout and stderr lines from mkcramfs; a null Data marks the end of a
        /// stream, so it and empty lines are skipped.
        /// </summary>
        static void HandleCramFsOutput(Object sendingProcess, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                Console.WriteLine(e.Data);
            }
        }

        /// <summary>
        /// Reads src, fsType and alignSize for one item and asks FatImageCreator for the size;
        /// querySize stays -1 whenever false is returned, and an empty alignSize or fsType falls
        /// back to 0 and FAT16.
        /// </summary>
        static bool queryImageSize(Configuration.Config config, String resDir, String itemName, Log log, out long querySize)
        {
            int alignSize = 0;

            ImageCreator.FatType fatType = ImageCreator.FatType.FAT16;
            querySize = -1;

            //源文件路径
            string srcPath = config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", itemName });
            // Path.Combine ignores resDir when src is already an absolute path.
            srcPath = System.IO.Path.Combine(resDir, srcPath);

            //文件类型
            string fsTypeStr = config.getConfigAttributeValue("fsType", new string[] { "ResImageMaker", "Res", itemName });

            //参数
            string option = config.getConfigAttributeValue("alignSize", new string[] { "ResImageMaker", "Res", itemName });

            //处理参数
            if (option != "" && !int.TryParse(option, out alignSize))
            {
                log.write("alignSize format error!", LogLevel.Error);
                return false;
            }

            //处理文件类型
            if (fsTypeStr != "")
            {
                try
                {
                    // Enum.Parse without the ignoreCase flag is case-sensitive, so the fsType text
                    // must match a FatType member name exactly.
                    fatType = (ImageCreator.FatType)(Enum.Parse(typeof(ImageCreator.FatType), fsTypeStr));
                }
                catch (ArgumentException ex)
                {
                    log.write("Fs Type Error!", LogLevel.Error);
                    log.write(ex.Message, LogLevel.Error);
                    return false;
                }
            }

            querySize = ImageCreator.FatImageCreator.querySize(srcPath, fatType, alignSize);
            return true;
        }

        /// <summary>
        /// Builds one item's image and returns false on any config format error, external tool
        /// failure or creator error, which stops Main from building the next item.
        /// </summary>
        static bool makeImage(Configuration.Config config, String resDir, String itemName, Log log)
        {
            int alignSize = 0;
            int maxSize = 0;

            ImageCreator.FatType fatType = ImageCreator.FatType.FAT16;

            //源文件路径
            string srcPath = config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", itemName });
            srcPath = System.IO.Path.Combine(resDir, srcPath);

            //目标img文件路径
            string destImgPath = config.getConfigAttributeValue("dest", new string[] { "ResImageMaker", "Res", itemName });
            destImgPath = System.IO.Path.Combine(resDir, destImgPath);

            //文件类型
            string fsTypeStr = config.getConfigAttributeValue("fsType", new string[] { "ResImageMaker", "Res", itemName });

            //是否加密
            string decrypt = config.getConfigAttributeValue("decrypt", new string[] { "ResImageMaker", "Res", itemName });

            //参数
            string option = config.getConfigAttributeValue("alignSize", new string[] { "ResImageMaker", "Res", itemName });

            //最大镜像文件大小
            string maxSizeStr = config.getConfigAttributeValue("maxSize", new string[] { "ResImageMaker", "Res", itemName });

            //处理参数
            if (option != "" && !int.TryParse(option, out alignSize))
            {
                log.write("alignSize format error!", LogLevel.Error);
                return false;
            }
            // An empty maxSize leaves 0, which is passed to create unchanged.
            if (maxSizeStr != "" && !int.TryParse(maxSizeStr, out maxSize))
            {
                log.write("maxSize format error!", LogLevel.Error);
                return false;
            }

            // CRAMFS is tested before Enum.Parse, so it need not be a FatType member; in this
            // branch decrypt is ignored and the alignSize and maxSize strings are passed on only
            // after they parsed as integers.
            if (fsTypeStr == "CRAMFS")
            {
                log.write(String.Format("Create {0} with CRAMFS.", System.IO.Path.GetFileName(destImgPath)));
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.UseShellExecute = false;
                p.OutputDataReceived += new System.Diagnostics.DataReceivedEventHandler(HandleCramFsOutput);
                p.ErrorDataReceived += new System.Diagnostics.DataReceivedEventHandler(HandleCramFsOutput);

                // mkcramfs.exe is looked up in the folder the program started from, not in the
                // current directory.
                p.StartInfo.FileName = getFullPathWithoutDot(System.Windows.Forms.Application.StartupPath, "mkcramfs.exe");
                // Each path is quoted, so a path that holds a space stays one argument.
                p.StartInfo.Arguments = String.Format("\"{0}\" \"{1}\"", srcPath, destImgPath);
                if (option != "")
                {
                    p.StartInfo.Arguments += " -align " + option;
                }
                if (maxSizeStr != "")
                {
                    p.StartInfo.Arguments += " -size " + maxSizeStr;
                }

                p.Start();
                // Asynchronous reading can only begin after Start. Both streams are read line by
                // line, so a large amount of output cannot fill a pipe and block the child.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits with no timeout; ExitCode has to be read before Close, because the process
                // information is released after that.
                p.WaitForExit();
                int exitCode = p.ExitCode;
                p.Close();
                p.Dispose();
                // A nonzero exit code from mkcramfs is the only failure signal for this branch.
                if (exitCode != 0)
                {
                    log.write(String.Format("mkcramfs failed with exit code {0}!", exitCode), LogLevel.Error);
                    return false;
                }
                return true;
            }

            //处理文件类型
            if (fsTypeStr != "")
            {
                try
                {
                    fatType = (ImageCreator.FatType)(Enum.Parse(typeof(ImageCreator.FatType), fsTypeStr));
                }
                catch (ArgumentException ex)
                {
                    log.write("Fs Type Error!", LogLevel.Error);
                    log.write(ex.Message, LogLevel.Error);
                    return false;
                }
            }

            //创建镜像
            ImageCreator.FatImageCreator fatImageCreator = new ImageCreator.FatImageCreator();
            // Only the exact text "1" turns decryption on; any other value, including an empty
            // one, leaves the default.
            if (decrypt.Equals("1"))
            {
                fatImageCreator.Decrypt = true;
            }

            System.Text.StringBuilder info = new System.Text.StringBuilder();
            info.AppendLine("create image info:");
            info.AppendLine(String.Format("\tsrcPath: {0}", srcPath));
            info.AppendLine(String.Format("\tdestImg: {0}", destImgPath));
            info.AppendLine(String.Format("\tfatType: {0}  alignSize: {1}kb", fatType.ToString(), alignSize));
            log.write(info.ToString());

            // Anything other than ERR_OK is logged by its enum name and fails the item.
            ImageCreator.Err err = fatImageCreator.create(srcPath, destImgPath, fatType, alignSize, maxSize);
            if (err != ImageCreator.Err.ERR_OK)
            {
                log.write(err.ToString(), LogLevel.Error);
                return false;
            }

            String msg = String.Format("image {0} create success!", destImgPath);
            log.write(msg);
            return true;
        }

        /// <summary>
        /// Joins root and a relative path after switching '/' to '\\' and removing leading ".\\"
        /// and "..\\" parts, each "..\\" dropping the last folder of root: root C:\a\b with
        /// "../c/d.xml" gives C:\a\c\d.xml. An empty relative path returns root unchanged.
        /// </summary>
        static String getFullPathWithoutDot(String root, String relativePath)
        {
            if (relativePath == "")
            {
                return root;
            }

            relativePath = relativePath.Replace('/', '\\');
            // A leading dot not followed by a separator, as in ".cfg", ends the loop and stays in
            // the result.
            while(relativePath != "" && relativePath[0] == '.')
            {
                if (relativePath.Length > 1 && relativePath[1] == '\\')
                {
                    relativePath = relativePath.Substring(2);
                }
                else if (relativePath.Length > 2 && relativePath[1] == '.' && relativePath[2] == '\\')
                {
                    relativePath = relativePath.Substring(3);
                    // If root holds no separator, LastIndexOfAny returns -1 and Substring throws
                    // ArgumentOutOfRangeException, which Main's catch reports.
                    root = root.Substring(0, root.LastIndexOfAny(new char[] { '\\', '/' }));
                }
                else
                {
                    break;
                }
            }

            return System.IO.Path.Combine(root, relativePath);
        }

        /// <summary>
        /// Writes the source file information to the destination image path plus "_ImgLog.txt", so
        /// the record sits next to the image; true only when saveFilesInfo returns ERR_OK.
        /// </summary>
        static bool saveCurFilesInfo(Configuration.Config config, String resDir, String itemName, Log log)
        {
            //源文件路径
            string srcPath = config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", itemName });
            srcPath = System.IO.Path.Combine(resDir, srcPath);

            //目标img文件路径
            string destImgPath = config.getConfigAttributeValue("dest", new string[] { "ResImageMaker", "Res", itemName });
            destImgPath = System.IO.Path.Combine(resDir, destImgPath);

            ImageCreator.FatImageCreator fatImageCreator = new ImageCreator.FatImageCreator();
            String filesInfoPath = destImgPath + "_ImgLog.txt";
            ImageCreator.Err err = fatImageCreator.saveFilesInfo(srcPath, filesInfoPath);
            if (err == ImageCreator.Err.ERR_OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Passes the destination image path, not the _ImgLog.txt name, and returns the creator's
        /// result unchanged for Main to test against zero.
        /// </summary>
        static int compareFilesInfo(Configuration.Config config, String resDir, String itemName, Log log)
        {
            //源文件路径
            string srcPath = config.getConfigAttributeValue("src", new string[] { "ResImageMaker", "Res", itemName });
            srcPath = System.IO.Path.Combine(resDir, srcPath);

            //目标img文件路径
            string destImgPath = config.getConfigAttributeValue("dest", new string[] { "ResImageMaker", "Res", itemName });
            destImgPath = System.IO.Path.Combine(resDir, destImgPath);

            ImageCreator.FatImageCreator fatImageCreator = new ImageCreator.FatImageCreator();
            return fatImageCreator.compareFilesInfo(srcPath, destImgPath);
        }
    }
}
