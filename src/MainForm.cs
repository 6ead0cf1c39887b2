/*
 * A borderless splash window that reads an XML configuration and then, on a thread-pool thread,
 * copies a set of files from a local folder or an HTTP service into a destination folder and
 * starts one of them. MainForm_Load fills m_SourcePath, m_DestinationPath and m_SourceFiles from
 * the configuration. MainForm_Shown queues LoaderMain, which picks web or local mode from the
 * source path prefix. Both modes run in the same order: build source/destination pairs, mark each
 * Copy, Update or Nothing by comparing size and normalized timestamps, probe write access on every
 * target before changing any file, copy, then launch the first executable-marked file. Worker code
 * reaches the UI only through progress, InvokeQuit and InvokeErrorBox, which marshal to the UI
 * thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Newtonsoft.Json;

namespace PelmeTix.DEX.WWPLoader
{
    public class MainForm : Form
    {
        /// <summary>
        /// Marks errors in the configuration itself, so MainForm_Load can show only their message
        /// instead of a full exception dump.
        /// </summary>
        private class ConfigurationException : Exception
        {
            internal ConfigurationException(string message)
                : base(message)
            {
            }
        }

        private class SourceFileDef
        {
            internal string FileMask;
            internal string DestPath;
            internal bool IsExecutable;
            internal string Arguments;

            internal SourceFileDef(string fileMask, string destPath, bool isExecutable, string arguments)
            {
                FileMask = fileMask;
                DestPath = destPath;
                IsExecutable = isExecutable;
                Arguments = arguments;
            }
        } // class SourceFileDef

        /// <summary>
        /// One concrete local source file paired with its computed destination path; Action stays
        /// Unknown until the check phase in LoaderMain_Local decides it.
        /// </summary>
        private class LoaderFileDef
        {
            internal string SourceFile;
            internal string DestinationFile;
            internal LoaderFileAction Action;

            internal LoaderFileDef(string srcFile, string dstFile)
            {
                SourceFile = srcFile;
                DestinationFile = dstFile;
                Action = LoaderFileAction.Unknown;
            }
        } // class LoaderFileDef

        /// <summary>
        /// Shape of the JSON returned by the server's getfiles request; Json.NET binds the
        /// properties by name, so they must agree with the server's keys.
        /// </summary>
        private class GetFiles_Result
        {
            public List<FileItem> Files { get; set; }

            public class FileItem
            {
                public string FileName { get; set; }
                public long Length { get; set; }
                public DateTime CreationTime { get; set; }
                public DateTime LastWriteTime { get; set; }
            }
        } // class GetFiles_Result

        /// <summary>
        /// A server-listed file with its metadata copied from the listing, so the check phase can
        /// compare against the destination without another request; its timestamps are compared
        /// with the destination's UTC times.
        /// </summary>
        private class WebLoaderFileDef
        {
            internal string SourceFileName;
            internal string DestinationFile;
            internal LoaderFileAction Action;

            internal WebLoaderFileDef(GetFiles_Result.FileItem srcFile, string dstFile)
            {
                SourceFileName = srcFile.FileName;
                SourceLength = srcFile.Length;
                SourceCreationTime = srcFile.CreationTime;
                SourceLastWriteTime = srcFile.LastWriteTime;
                DestinationFile = dstFile;
                Action = LoaderFileAction.Unknown;
            }

            internal long SourceLength { get; set; }
            internal DateTime SourceCreationTime { get; set; }
            internal DateTime SourceLastWriteTime { get; set; }
        } // class WebLoaderFileDef

        public MainForm()
        {
            InitializeComponent();
            // Resources
            Icon = Properties.Resources.dex_main;
        }

        private void MainForm_Paint(object sender, PaintEventArgs e)
        {
            ControlPaint.DrawBorder(
                e.Graphics, ClientRectangle, Color.Silver, ButtonBorderStyle.Solid);
        }

        /// <summary>
        /// Filled by _ReadFiles in document order; that order decides which executable-marked entry
        /// is launched.
        /// </summary>
        private List<SourceFileDef> m_SourceFiles = new List<SourceFileDef>();
        /// <summary>
        /// Set from the dstpath option; the loader modes later expand macros in it and add a
        /// trailing separator.
        /// </summary>
        private string m_DestinationPath;
        private string m_SourcePath;

        /// <summary>
        /// Picks the configuration file from the first command-line argument, or default.xml next
        /// to the executable when none is given. Any failure shows a message box and closes the
        /// form, so the loader never runs with a half-read configuration.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                string[] commandLine = Environment.GetCommandLineArgs();
                string filename = Path.Combine(Path.GetDirectoryName(commandLine[0]), "default.xml");

                if (commandLine.Length > 1)
                {
                    filename = commandLine[1];
                }

                if (!File.Exists(filename))
                {
                    throw new ConfigurationException("Файл конфигурации \"" + filename + "\" отсутствует");
                }

                ReadConfiguration(filename);

                // Checked only after the whole file is parsed, so the two options may appear in
                // any order or in separate <options> blocks.
                if (String.IsNullOrEmpty(m_SourcePath) || String.IsNullOrEmpty(m_DestinationPath))
                {
                    throw new ConfigurationException("Ошибка в файле конфигурации. Необходимо указать путь источник и путь назначения.");
                }
            }
            catch (Exception ex)
            {
                // Configuration problems show just their message; any other exception, such as
                // malformed XML, shows ToString with type and stack trace.
                if (ex is ConfigurationException)
                {
                    MessageBox.Show(ex.Message, "ОШИБКА", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(ex.ToString(), "ОШИБКА", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                // Closing from Load disposes the form; MainForm_Shown checks IsDisposed so the
                // worker is not queued afterwards.
                Close();
            }
        } // private void MainForm_Load(object sender, EventArgs e)

        private void MainForm_Shown(object sender, EventArgs e)
        {
            if (!IsDisposed)
            {
                // The loader runs off the UI thread so the window keeps painting; from here on,
                // LoaderMain and its callees must not touch controls directly.
                ThreadPool.QueueUserWorkItem(LoaderMain);
            }
        } // private void MainForm_Shown(object sender, EventArgs e)

        private delegate void progress_delegate(string text);

        /// <summary>
        /// When called from the worker it reposts itself to the UI thread with BeginInvoke, which
        /// does not wait, so the worker carries on while the label updates later.
        /// </summary>
        private void progress(string text)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new progress_delegate(progress), text);
            }
            else
            {
                progressLabel.Text = text;
            }
        }

        /// <summary>
        /// Formats first, so callers using this overload must escape literal braces in the text.
        /// </summary>
        private void progress(string text, params object[] args)
        {
            progress(String.Format(text, args));
        } // private void progress(string text, params object[] args)

        private delegate void InvokeQuit_delegate();

        /// <summary>
        /// Closing the form on the UI thread ends Application.Run and with it the process.
        /// </summary>
        private void InvokeQuit()
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new InvokeQuit_delegate(InvokeQuit));
            }
            else
            {
                Close();
            }
        } // private void InvokeQuit()


        private delegate void InvokeErrorBox_delegate(string text);

        /// <summary>
        /// Shows a modal error box on the UI thread and then closes the form. A call from the
        /// worker returns immediately, before the box appears.
        /// </summary>
        private void InvokeErrorBox(string text)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new InvokeErrorBox_delegate(InvokeErrorBox), text);
                return;
            }
            MessageBox.Show(text, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
        } // private void InvokeErrorBox(string text)

        private void InvokeErrorBox(string text, params object[] args)
        {
            InvokeErrorBox(String.Format(text, args));
        }

        /// <summary>
        /// Passes ToString, so the box shows the exception type, message and stack trace.
        /// </summary>
        private void InvokeErrorBox(Exception ex)
        {
            InvokeErrorBox(ex.ToString());
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.ComponentModel.IContainer components = null;
        private PictureBox pictureBox1;
        private Label progressLabel;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.progressLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(108, 12);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(128, 128);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // progressLabel
            // 
            this.progressLabel.AutoEllipsis = true;
            this.progressLabel.ForeColor = System.Drawing.Color.Gray;
            this.progressLabel.Location = new System.Drawing.Point(12, 148);
            this.progressLabel.Name = "progressLabel";
            this.progressLabel.Size = new System.Drawing.Size(321, 18);
            this.progressLabel.TabIndex = 1;
            this.progressLabel.Text = "...";
            this.progressLabel.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(345, 175);
            this.Controls.Add(this.progressLabel);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WLIntelligenceLoader";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.MainForm_Paint);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Expects a root &lt;loader&gt; whose &lt;options&gt; and &lt;files&gt; children may
        /// repeat in any order; other child elements are skipped whole. Structural problems throw
        /// ConfigurationException through _Validate, while malformed XML throws XmlException from
        /// the reader.
        /// </summary>
        private void ReadConfiguration(string filename)
        {
            XmlReaderSettings xmlSettings = new XmlReaderSettings();
            xmlSettings.IgnoreComments = true;
            xmlSettings.IgnoreWhitespace = true;
            XmlReader xml = XmlReader.Create(filename, xmlSettings);

            // Throws if the root element is not <loader>, and leaves the reader on its first
            // child.
            xml.ReadStartElement("loader");
            while (!xml.EOF)
            {
                // Any non-start node other than the closing </loader> is a format error.
                if (!xml.IsStartElement())
                {
                    if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("loader"))
                    {
                        break;
                    }
                    _Validate(false);
                }
                if (xml.Name.Equals("options"))
                {
                    // A self-closing <options/> fails validation, while an explicit empty pair
                    // passes: Read lands on </options> and _ReadOptions returns at once.
                    _Validate(!xml.IsEmptyElement && xml.Read());
                    _ReadOptions(xml);
                }
                else if (xml.Name.Equals("files"))
                {
                    _Validate(!xml.IsEmptyElement && xml.Read());
                    _ReadFiles(xml);
                }
                else
                {
                    // Skip moves past the whole unknown element, children included, to its next
                    // sibling.
                    xml.Skip();
                }
            }
            // Consumes </loader> after the loop breaks on it.
            xml.ReadEndElement();

            xml.Close();
        } // private void ReadConfiguration(string filename)

        /// <summary>
        /// Reads from the first child until &lt;/options&gt;, which it also consumes so the caller
        /// sees the next sibling. Each &lt;option&gt; needs a non-empty name and value; only
        /// srcpath and dstpath are kept, names match case-sensitively, other names are ignored and
        /// a repeated name overwrites the earlier value.
        /// </summary>
        private void _ReadOptions(XmlReader xml)
        {
            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("options"))
                {
                    xml.Read();
                    return;
                }
                // IgnoreWhitespace removes blank text, so only stray text or other non-element
                // content fails here.
                _Validate(xml.IsStartElement());

                if (xml.Name.Equals("option"))
                {
                    string name = xml.GetAttribute("name");
                    string value = xml.GetAttribute("value");

                    _Validate(!String.IsNullOrEmpty(name) && !String.IsNullOrEmpty(value));
                    if (name.Equals("srcpath"))
                    {
                        m_SourcePath = value;
                    }
                    else if (name.Equals("dstpath"))
                    {
                        m_DestinationPath = value;
                    }
                }
                // Skip also moves over an option's children, if any, and steps past elements other
                // than <option>.
                xml.Skip();
            }
        } // private void _ReadOptions(XmlReader xml)

        private void _ReadFiles(XmlReader xml)
        {
            while (!xml.EOF)
            {
                if (xml.NodeType == XmlNodeType.EndElement && xml.Name.Equals("files"))
                {
                    xml.Read();
                    return;
                }
                _Validate(xml.IsStartElement());

                if (xml.Name.Equals("file"))
                {
                    string fileMask = xml.GetAttribute("name");

                    _Validate(!String.IsNullOrEmpty(fileMask));
                    {
                        string destPath = xml.GetAttribute("dstpath");
                        string isExecutable = xml.GetAttribute("executable");
                        string arguments = xml.GetAttribute("arguments");

                        // executable counts only as exactly lowercase "true"; for example "True"
                        // or "1" leave the entry non-executable.
                        m_SourceFiles.Add(new SourceFileDef(fileMask, destPath, String.IsNullOrEmpty(isExecutable) ? false : isExecutable.Equals("true"), arguments));
                    }
                }
                xml.Skip();
            }
        } // private void _ReadFiles(XmlReader xml)

        /// <summary>
        /// Turns any failed structural check into the single generic format error shown to the
        /// user.
        /// </summary>
        private void _Validate(bool value)
        {
            if (!value)
            {
                throw new ConfigurationException("Ошибка в формате файла конфигурации");
            }
        } // private void _Validate(bool value)

        /// <summary>
        /// Replaces every occurrence of macro, ignoring case, by splicing the text around each
        /// match. Example: "%programfiles%\App" with macro "%ProgramFiles%" (14 chars) and
        /// replacement "X:\Apps" gives p = 0, n = 14 and result "X:\Apps\App". The tail after the
        /// match is kept, and is empty when the macro ends the string.
        /// </summary>
        public static string ReplaceMacro(string text, string macro, string replaceToText)
        {
            for (int t = 0; t < text.Length; t += replaceToText.Length)
            {
                int p = text.IndexOf(macro, t, StringComparison.OrdinalIgnoreCase);

                if (p == -1)
                {
                    break;
                }

                int n = p + macro.Length;

                text = text.Substring(0, p) + replaceToText + (n < text.Length ? text.Substring(n) : String.Empty);
            }

            return text;
        } // public static string ReplaceMacro(string text, string macro, string replaceToText)

        /// <summary>
        /// Expands only these eight %Name% macros into the current user's or machine's special
        /// folders; other %...% text is left as is. The trailing separator of each folder is
        /// removed so that "%ProgramFiles%\App" yields a single separator; a folder that is not
        /// available expands to an empty string.
        /// </summary>
        private string PathSubsts(string path)
        {
            path = ReplaceMacro(path, @"%LocalApplicationData%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)));
            path = ReplaceMacro(path, @"%ApplicationData%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)));
            path = ReplaceMacro(path, @"%CommonApplicationData%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));
            path = ReplaceMacro(path, @"%CommonProgramFiles%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles)));
            path = ReplaceMacro(path, @"%DesktopDirectory%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)));
            path = ReplaceMacro(path, @"%MyDocuments%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
            path = ReplaceMacro(path, @"%ProgramFiles%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)));
            path = ReplaceMacro(path, @"%Startup%",
                RemoveBackslash(Environment.GetFolderPath(Environment.SpecialFolder.Startup)));
            return path;
        } // private string PathSubsts(string path)

        /// <summary>
        /// Thread-pool entry point. The URL prefix check is case-sensitive; anything else is
        /// treated as a folder path. An exception shows the full error box and skips InvokeQuit,
        /// and a normal return closes the form.
        /// </summary>
        private void LoaderMain(object state)
        {
            try
            {
                if (m_SourcePath.StartsWith(@"http://") || m_SourcePath.StartsWith(@"https://"))
                {
                    LoaderMain_Web();
                }
                else
                {
                    LoaderMain_Local();
                }
            }
            catch (Exception ex)
            {
                InvokeErrorBox(ex);
                return;
            }
            InvokeQuit();
        } // private void LoaderMain(object state)

        /// <summary>
        /// Local-folder mode: every matched source file is compared with its destination and copied
        /// only when missing or different.
        /// </summary>
        private void LoaderMain_Local()
        {
            // Both paths need a trailing separator because destination names are built by plain
            // concatenation below.
            m_SourcePath = EnsureBackslash(m_SourcePath);
            m_DestinationPath = EnsureBackslash(PathSubsts(m_DestinationPath));

            progress("Подготовка списка файлов");

            string executablePath = null;
            string executableArgs = null;

            List<LoaderFileDef> files = new List<LoaderFileDef>();

            foreach (SourceFileDef fd in m_SourceFiles)
            {
                // Only the top directory is searched; the mask's own directory part (for example
                // "bin\*.dll") is what reaches files below it.
                foreach (string file in Directory.GetFiles(m_SourcePath, fd.FileMask, SearchOption.TopDirectoryOnly))
                {
                    string fn = Path.GetFileName(file);
                    // For a plain mask such as "*.exe" the directory part is empty, so
                    // EnsureBackslash leaves it empty and the file lands directly in the
                    // destination root.
                    string dp = EnsureBackslash(Path.GetDirectoryName(fd.FileMask));
                    string df;

                    // Without an override, the mask's directory is mirrored: mask "bin\*.dll" and
                    // file "a.dll" give destination + "bin\a.dll".
                    if (String.IsNullOrEmpty(fd.DestPath))
                    {
                        df = m_DestinationPath + dp + fn;
                    }
                    else
                    {
                        // An override gets macro expansion; a relative one such as "plugins" is
                        // placed under the destination, giving destination + "plugins\a.dll", and
                        // the mask's directory part is then not used.
                        df = PathSubsts(fd.DestPath);
                        if (!Path.IsPathRooted(df))
                        {
                            df = Path.Combine(m_DestinationPath, df.TrimStart(new char[] { Path.DirectorySeparatorChar }));
                        }
                        df = EnsureBackslash(df) + fn;
                    }

                    files.Add(new LoaderFileDef(file, df));

                    // Only the first executable-marked match, in configuration order, is
                    // remembered for launch; later ones are ignored.
                    if (fd.IsExecutable && executablePath == null)
                    {
                        executablePath = df;
                        executableArgs = fd.Arguments;
                    }
                }
            }

            progress("Проверка файлов");

            // Collects write permission for the destination root and for each file that will
            // change; the probe below runs under Assert of this set.
            FileIOPermission fw = new FileIOPermission(PermissionState.None);
            fw.AddPathList(FileIOPermissionAccess.Write, m_DestinationPath);

            foreach (LoaderFileDef fd in files)
            {
                // Defaults to Nothing, so a listed source that no longer exists is left alone.
                fd.Action = LoaderFileAction.Nothing;

                if (File.Exists(fd.SourceFile))
                {
                    if (!File.Exists(fd.DestinationFile))
                    {
                        fd.Action = LoaderFileAction.Copy;
                        fw.AddPathList(FileIOPermissionAccess.Write, fd.DestinationFile);
                    }
                    else
                    {
                        FileInfo srcInfo = new FileInfo(fd.SourceFile);
                        FileInfo dstInfo = new FileInfo(fd.DestinationFile);

                        // A file counts as changed when its size or either normalized timestamp
                        // differs; both sides use local times here.
                        if (srcInfo.Length != dstInfo.Length ||
                            CompatibleCreationTime(srcInfo.CreationTime) != CompatibleCreationTime(dstInfo.CreationTime) ||
                            CompatibleLastWriteTime(srcInfo.LastWriteTime) != CompatibleLastWriteTime(dstInfo.LastWriteTime)
                            )
                        {
                            fd.Action = LoaderFileAction.Update;
                            fw.AddPathList(FileIOPermissionAccess.Write, fd.DestinationFile);
                        }
                    }
                }
            }

            progress("Проверка прав доступа");

            // Every target is probed before any file changes, so a failure aborts the whole run
            // with the destination untouched, apart from directories already created.
            try
            {
                fw.Assert();
                foreach (LoaderFileDef fd in files)
                {
                    switch (fd.Action)
                    {
                        case LoaderFileAction.Copy:
                        case LoaderFileAction.Update:
                            Directory.CreateDirectory(Path.GetDirectoryName(fd.DestinationFile));
                            if (fd.Action == LoaderFileAction.Update)
                            {
                                // Opening an existing file for write and closing it at once fails
                                // if it is locked, for example by a running copy of the program,
                                // or otherwise not writable.
                                using (new FileStream(fd.DestinationFile, FileMode.Open, FileAccess.Write)) { }
                            }
                            else
                            {
                                // CreateNew followed by Delete proves the directory is writable
                                // without leaving a file behind; it also fails if the file
                                // appeared since the check.
                                using (new FileStream(fd.DestinationFile, FileMode.CreateNew, FileAccess.Write)) { }
                                File.Delete(fd.DestinationFile);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Недостаточно прав доступа для обновления файлов. Возможно запускаемая программа уже работает на компьютере.");
                sb.AppendLine("Закройте все запущенные копии программы и повторите попытку запука.");
                sb.AppendLine();
                // Only the exception type name and message are shown, not the stack trace.
                sb.AppendLine(ex.GetType().Name + ": " + ex.Message);
                InvokeErrorBox(sb.ToString());
                return;
            }

            progress("Добавление/Обновление файлов");

            foreach (LoaderFileDef fd in files)
            {
                switch (fd.Action)
                {
                    case LoaderFileAction.Copy:
                    case LoaderFileAction.Update:
                        if (fd.Action == LoaderFileAction.Update)
                        {
                            progress("Обновление: " + Path.GetFileName(fd.DestinationFile));
                            // The old file is deleted first because File.Copy without overwrite
                            // fails on an existing destination.
                            File.Delete(fd.DestinationFile);
                        }
                        else
                        {
                            progress("Копирование: " + Path.GetFileName(fd.DestinationFile));
                        }
                        File.Copy(fd.SourceFile, fd.DestinationFile);

                        var info = new FileInfo(fd.SourceFile);
                        // Copying the attributes and normalized times makes the next run's
                        // comparison find the files equal and skip them.
                        File.SetAttributes(fd.DestinationFile, info.Attributes);
                        File.SetCreationTime(fd.DestinationFile, CompatibleCreationTime(info.CreationTime));
                        File.SetLastWriteTime(fd.DestinationFile, CompatibleLastWriteTime(info.LastWriteTime));
                        break;
                }
            }

            // Launches only if the chosen file exists after copying; disposing the Process object
            // releases the handle, not the started program.
            if (!String.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
            {
                progress("Запуск: " + Path.GetFileName(executablePath));
                var info = new ProcessStartInfo(executablePath);
                info.WorkingDirectory = Path.GetDirectoryName(executablePath);
                info.Arguments = executableArgs;
                using (Process.Start(info)) { }
                progress("...");
            }
            else
            {
                // Reached when no entry was marked executable or its file is missing; the box also
                // closes the form.
                InvokeErrorBox("Нет файлов для запуска. Обратитесь к администратору.");
            }
        } // private void LoaderMain_Local()

        /// <summary>
        /// Web mode: the server provides getfiles?mask= returning a JSON list and getfile?fileName=
        /// returning one file's content, both relative to srcpath. It ends by deleting root-level
        /// destination files the listing does not name.
        /// </summary>
        private void LoaderMain_Web()
        {
            // The trailing slash makes "getfiles" and "getfile" resolve under srcpath instead of
            // replacing its last segment.
            m_SourcePath = UrlEnsureTrailingSlash(m_SourcePath);
            m_DestinationPath = EnsureBackslash(PathSubsts(m_DestinationPath));

            progress("Подготовка списка файлов");

            string executablePath = null;
            string executableArgs = null;

            List<WebLoaderFileDef> files = new List<WebLoaderFileDef>();

            using (WebClient wc = new WebClient())
            {
                foreach (SourceFileDef fd in m_SourceFiles)
                {
                    UriBuilder ub = new UriBuilder(m_SourcePath + "getfiles");
                    ub.Query = "mask=" + fd.FileMask;

                    string text = wc.DownloadString(ub.Uri);
                    GetFiles_Result res = JsonConvert.DeserializeObject<GetFiles_Result>(text);
                    foreach (GetFiles_Result.FileItem file in res.Files)
                    {
                        // Server file names are used as given; destination paths are built as in
                        // local mode.
                        string fn = file.FileName;
                        string dp = EnsureBackslash(Path.GetDirectoryName(fd.FileMask));
                        string df;

                        if (String.IsNullOrEmpty(fd.DestPath))
                        {
                            df = m_DestinationPath + dp + fn;
                        }
                        else
                        {
                            df = PathSubsts(fd.DestPath);
                            if (!Path.IsPathRooted(df))
                            {
                                df = Path.Combine(m_DestinationPath, df.TrimStart(new char[] { Path.DirectorySeparatorChar }));
                            }
                            df = EnsureBackslash(df) + fn;
                        }

                        files.Add(new WebLoaderFileDef(file, df));

                        if (fd.IsExecutable && executablePath == null)
                        {
                            executablePath = df;
                            executableArgs = fd.Arguments;
                        }
                    }
                }
            }

            progress("Проверка файлов");

            FileIOPermission fw = new FileIOPermission(PermissionState.None);
            fw.AddPathList(FileIOPermissionAccess.Write, m_DestinationPath);

            foreach (WebLoaderFileDef fd in files)
            {
                fd.Action = LoaderFileAction.Nothing;

                // No source existence check is needed here, since the server listing itself is the
                // source.
                if (!File.Exists(fd.DestinationFile))
                {
                    fd.Action = LoaderFileAction.Copy;
                    fw.AddPathList(FileIOPermissionAccess.Write, fd.DestinationFile);
                }
                else
                {
                    FileInfo dstInfo = new FileInfo(fd.DestinationFile);

                    // Server timestamps are compared with the destination's UTC times, so they are
                    // treated as UTC; the download step writes them back with the Utc setters to
                    // keep the next comparison consistent.
                    if (fd.SourceLength != dstInfo.Length ||
                        CompatibleCreationTime(fd.SourceCreationTime) != CompatibleCreationTime(dstInfo.CreationTimeUtc) ||
                        CompatibleLastWriteTime(fd.SourceLastWriteTime) != CompatibleLastWriteTime(dstInfo.LastWriteTimeUtc)
                        )
                    {
                        fd.Action = LoaderFileAction.Update;
                        fw.AddPathList(FileIOPermissionAccess.Write, fd.DestinationFile);
                    }
                }
            }

            progress("Проверка прав доступа");

            try
            {
                fw.Assert();
                foreach (WebLoaderFileDef fd in files)
                {
                    switch (fd.Action)
                    {
                        case LoaderFileAction.Copy:
                        case LoaderFileAction.Update:
                            Directory.CreateDirectory(Path.GetDirectoryName(fd.DestinationFile));
                            if (fd.Action == LoaderFileAction.Update)
                            {
                                using (new FileStream(fd.DestinationFile, FileMode.Open, FileAccess.Write)) { }
                            }
                            else
                            {
                                using (new FileStream(fd.DestinationFile, FileMode.CreateNew, FileAccess.Write)) { }
                                File.Delete(fd.DestinationFile);
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Недостаточно прав доступа для обновления файлов. Возможно запускаемая программа уже работает на компьютере.");
                sb.AppendLine("Закройте все запущенные копии программы и повторите попытку запука.");
                sb.AppendLine();
                sb.AppendLine(ex.GetType().Name + ": " + ex.Message);
                InvokeErrorBox(sb.ToString());
                return;
            }

            progress("Добавление/Обновление файлов");

            using (WebClient wc = new WebClient())
            {
                foreach (WebLoaderFileDef fd in files)
                {
                    switch (fd.Action)
                    {
                        case LoaderFileAction.Copy:
                        case LoaderFileAction.Update:
                            if (fd.Action == LoaderFileAction.Update)
                            {
                                progress("Обновление: " + Path.GetFileName(fd.DestinationFile));
                                File.Delete(fd.DestinationFile);
                            }
                            else
                            {
                                progress("Копирование: " + Path.GetFileName(fd.DestinationFile));
                            }

                            // Each changed file is fetched by its listed name; Update targets were
                            // deleted just before.
                            UriBuilder ub = new UriBuilder(m_SourcePath + "getfile");
                            ub.Query = "fileName=" + fd.SourceFileName;

                            wc.DownloadFile(ub.Uri, fd.DestinationFile);

                            // Web mode restores only the two timestamps; file attributes are not
                            // copied.
                            File.SetCreationTimeUtc(fd.DestinationFile, CompatibleCreationTime(fd.SourceCreationTime));
                            File.SetLastWriteTimeUtc(fd.DestinationFile, CompatibleLastWriteTime(fd.SourceLastWriteTime));
                            break;
                    }
                }
            }

            progress("Удаление лишних файлов");

            // Only files directly in the destination root are enumerated; subfolders are never
            // cleaned. A root file whose name matches no listed source name, ignoring case, is
            // deleted, whatever placed it there.
            foreach (string dstFile in Directory.EnumerateFiles(m_DestinationPath))
            {
                string fileName = Path.GetFileName(dstFile);
                bool found = false;

                foreach (WebLoaderFileDef fd in files)
                {
                    if (String.Equals(fd.SourceFileName, fileName, StringComparison.OrdinalIgnoreCase))
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    File.Delete(dstFile);
                }
            }

            if (!String.IsNullOrEmpty(executablePath) && File.Exists(executablePath))
            {
                progress("Запуск: " + Path.GetFileName(executablePath));
                var info = new ProcessStartInfo(executablePath);
                info.WorkingDirectory = Path.GetDirectoryName(executablePath);
                info.Arguments = executableArgs;
                using (Process.Start(info)) { }
                progress("...");
            }
            else
            {
                InvokeErrorBox("Нет файлов для запуска. Обратитесь к администратору.");
            }
        } // private void LoaderMain_Web()

        /// <summary>
        /// Unknown before the check phase, Nothing when unchanged, Copy when the destination is
        /// missing, Update when it differs.
        /// </summary>
        private enum LoaderFileAction
        {
            Unknown,
            Nothing,
            Copy,
            Update,
        }

        /// <summary>
        /// Appends one separator when missing; null becomes an empty string and an empty path stays
        /// empty, so concatenation then yields a bare relative name.
        /// </summary>
        private string EnsureBackslash(string path)
        {
            if (!String.IsNullOrEmpty(path) && path[path.Length - 1] != Path.DirectorySeparatorChar)
            {
                path += Path.DirectorySeparatorChar;
            }
            return path ?? String.Empty;
        }

        /// <summary>
        /// Same rule as EnsureBackslash, using '/' for URLs.
        /// </summary>
        private string UrlEnsureTrailingSlash(string path)
        {
            if (!String.IsNullOrEmpty(path) && path[path.Length - 1] != '/')
            {
                path += "/";
            }
            return path ?? String.Empty;
        }

        /// <summary>
        /// Trims every trailing separator, so "C:\" becomes "C:".
        /// </summary>
        private string RemoveBackslash(string path)
        {
            return path.TrimEnd(new char[] { Path.DirectorySeparatorChar });
        }

        private string UrlRemoveTrailingSlash(string path)
        {
            return path.TrimEnd(new char[] { '/' });
        }

        /// <summary>
        /// Drops sub-millisecond ticks and rounds milliseconds down to a multiple of 10:
        /// 12:00:00.1237 becomes 12:00:00.120. The result's Kind is Unspecified, which does not
        /// matter because DateTime equality compares ticks only. This granularity equals FAT's
        /// creation-time resolution, so a copy on such a volume still compares equal.
        /// </summary>
        private DateTime CompatibleCreationTime(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond - dt.Millisecond % 10);
        }

        /// <summary>
        /// Rounds up to a whole second and then up to an even second: 12:00:03.001 becomes
        /// 12:00:04, 12:00:04.500 becomes 12:00:06, and 12:00:04.000 stays. Fractions below one
        /// millisecond count as zero. The two-second step equals FAT's write-time resolution.
        /// </summary>
        private DateTime CompatibleLastWriteTime(DateTime dt)
        {
            DateTime res = new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
            if (dt.Millisecond > 0)
                res = res.AddSeconds(1);
            if ((res.Second % 2) > 0)
                res = res.AddSeconds(1);
            return res;
        }
    } // public class MainForm : Form
} // namespace PelmeTix.DEX.WWPLoader
