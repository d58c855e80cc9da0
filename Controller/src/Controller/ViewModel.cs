/*
 * Main window view model that runs menu commands by name. The commands load and save the settings
 * file, launch the setup wizard, seed the default file-type and ignore lists, and install or
 * remove the service. Settings live in four view controls held in static fields, which Load, Save
 * and the wizard read and write directly, so those fields must be assigned before any command
 * runs. Load and Save exchange a SystemData object with httpd-config.xml through
 * Velbezo.Serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

using DynamicViewModel;
using Velbezo;

namespace Controller
{
    public class ViewModel : DynamicViewModelBase
    {
        public static MainWindow mainwindow;
        public static View.PathView pathview;
        public static View.HostView hostview;
        public static View.AcceptList acceptlist;
        public static View.IgnoreList ignorelist;
        /// <summary>
        /// Reset on each ViewModel construction. Two of its names, File and CGI, are the handler
        /// strings that InitFile assigns.
        /// </summary>
        public static List<string> handlerList { get; set; }

        public ViewModel()
        {
            // CanExecute always returns true, so every menu entry stays enabled.
            MenuCommand = new RelayCommand(param => MenuCommand_Execute(param),
                                          param => MenuCommand_CanExecute(param));

            handlerList = new List<string>()
            {
                "File",
                "CGI",
                "Executable"
            };
        }

        public RelayCommand MenuCommand { get; set; }

        void MenuCommand_Execute(object param)
        {
            var item = param as string;
            // The parameter is the menu item's key, and a parameter that is not a string or
            // matches no case does nothing.
            switch (item)
            {
                case "_Load":
                    Load();
                    break;
                case "_Discard":
                    Discard();
                    break;
                case "_Save":
                    Save();
                    break;
                case "_InitWiz":
                    InitWiz();
                    break;
                case "_InitFile":
                    InitFile();
                    break;
                case "_SvcInstall":
                    SvcInstall();
                    break;
                case "_SvcUninstall":
                    SvcUninstall();
                    break;
            }
        }

        bool MenuCommand_CanExecute(object param)
        {
            return true;
        }

        void Load()
        {
            // The path is relative, so it resolves against the process's current directory. All
            // four views are replaced with the file's contents.
            SystemData data = Velbezo.Serializer.Deserialize<SystemData>("httpd-config.xml");
            pathview.Load(data.FolderList);
            hostview.Load(data.HostList);
            acceptlist.Load(data.AcceptList);
            ignorelist.Load(data.IgnoreList);
        }

        void Discard()
        {
            // Discarding edits means reading the saved file again, so any changes not yet saved
            // are lost.
            Load();
        }

        void Save()
        {
            // A new SystemData is filled only from the four views, so the file holds exactly what
            // they return.
            SystemData data = new SystemData();
            data.FolderList = pathview.Save();
            data.HostList = hostview.Save();
            data.AcceptList = acceptlist.Save();
            data.IgnoreList = ignorelist.Save();

            Velbezo.Serializer.Serialize<SystemData>("httpd-config.xml", data);
        }

        void SvcUninstall()
        {
            // The Process object is disposed right after it starts, without waiting for the
            // command to finish or checking its result.
            System.Diagnostics.Process.Start("cmd.exe", "/c \"velbezo.exe /u\"").Dispose();
        }

        void SvcInstall()
        {
            System.Diagnostics.Process.Start("cmd.exe", "/c \"velbezo.exe /i\"").Dispose();
        }

        void InitWiz()
        {
            Nav.InitialWiz wiz = new Nav.InitialWiz();
            // ShowDialog returns bool?. A false result, which the summary page's cancel button
            // sets, aborts with a message.
            if (wiz.ShowDialog() == false)
            {
                MessageBox.Show("設定は取り消されました。");
                return;
            }
            // On OK, the chosen folder and the host built from it are added to the current views
            // without saving the file.
            pathview.AddRootFolder(wiz.Data.folder);
            hostview.Add(wiz.Data.host);
        }

        void InitFile()
        {
            // Builds the default accept list: eleven extensions served by the File handler with a
            // MIME type, and three script extensions run through CGI with an interpreter program
            // and no MIME type. Loading it replaces whatever the accept list held before.
            List<AcceptItem> list = new List<AcceptItem>();
            list.Add(new AcceptItem
            {
                ext = ".htm",
                mimetype = "text/html",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".html",
                mimetype = "text/html",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".txt",
                mimetype = "text/plain",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".js",
                mimetype = "text/javascript",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".css",
                mimetype = "text/css",
                handler = "File"
            });

            list.Add(new AcceptItem
            {
                ext = ".jpg",
                mimetype = "image/jpg",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".png",
                mimetype = "image/png",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".gif",
                mimetype = "image/gif",
                handler = "File"
            });

            list.Add(new AcceptItem
            {
                ext = ".wav",
                mimetype = "audio/wav",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".mp3",
                mimetype = "audio/mp3",
                handler = "File"
            });
            list.Add(new AcceptItem
            {
                ext = ".mid",
                mimetype = "audio/midi",
                handler = "File"
            });

            list.Add(new AcceptItem
            {
                ext = ".cgi",
                handler = "CGI",
                program = "perl.exe"
            });
            list.Add(new AcceptItem
            {
                ext = ".pl",
                handler = "CGI",
                program = "perl.exe"
            });
            list.Add(new AcceptItem
            {
                ext = ".rb",
                handler = "CGI",
                program = "ruby.exe"
            });
            acceptlist.Load(list);
        }

        void InitIgnore()
        {
            // Default ignore list with two file-name entries; loading it replaces the current
            // ignore list.
            List<IgnoreItem> list = new List<IgnoreItem>();
            list.Add(new IgnoreItem {  filename = ".config" });
            list.Add(new IgnoreItem {  filename = ".ini" });

            ignorelist.Load(list);
        }

        public void MainWindowLoaded()
        {
            // When the window loads, both lists get their defaults and show these values until
            // Load reads the settings file.
            InitFile();
            InitIgnore();
        }

        public static Boolean isChanged = false;
    }
}
