using Welletec.AU.Models;
using Welletec.AU.Models.PatchInformationCollection;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Deployment.WindowsInstaller.Package;
using System;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using System.IO;
using System.Timers;
using NLog;
using System.Net.Sockets;
using Welletec.AU.Models.JSON;


namespace Welletec.AU.ViewModels
{
    public class PatchTransformInformation : ObservableObject
    {
        public string TargetProductName { get; set; }
        public string PatchName { get; set; }
        public string PatchCode { get; set; }
        public string NameId { get; set; }
        public Version Version { get; set; }
        public TransformInformation Transform { get; set; }
        public string Comment { get; set; }
        public string LocalPath { get; set; }
        public long PatchLenght { get; set; }
        public bool IsInstalled { get; set; }
        public PatchOperationStatus OperationStatus { get; set; }
        private string _InstallLogFileName = "";
        public string InstallLogFileName
        {
            get { return _InstallLogFileName; }
            set 
            {
                _InstallLogFileName = value;
                OnPropertyChanged(nameof(PatchTransformInformation.InstallLogFileName));
            }
        }
        public string OperationErrorMessage { get; set; }
        public long BytesDownloaded { get; set; }

        private bool _IsSelected;
        public bool IsSelected 
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                OnPropertyChanged(nameof(PatchTransformInformation.IsSelected));
            }
        }
        public void BytesDownloadedRefresh()
        {
            BytesDownloaded = 0L;
            if (Directory.Exists(LocalPath))
            {
                BytesDownloaded = new DirectoryInfo(LocalPath).GetFiles().Sum(f => f.Length);
            }
        }
    }
}
