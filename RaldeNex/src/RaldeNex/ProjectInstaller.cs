/*
 * Registers the program as the Windows service "RaldeNex", running as LocalSystem with automatic
 * start, and starts it once installation finishes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using RaldeNex.Util;

namespace RaldeNex
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller RaldeNexProcessInstaller;
        private ServiceInstaller RaldeNexInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();

            // ProjectInstaller's AfterInstall is raised after its child installers have run, so
            // the service is already registered when Start is called.
            AfterInstall += ProjectInstaller_AfterInstall;
        }

        private void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                using (ServiceController serviceController = new ServiceController(RaldeNexInstaller.ServiceName))
                {
                    serviceController.Start();
                }
            }
            catch (Exception ex)
            {
                    Log.WriteLog(ex.ToString());
                    // A start failure is logged and rethrown, so it reaches the installer and the
                    // installation reports the error.
                    throw ex;
            }
        }

        private void RaldeNexInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void RaldeNexProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.RaldeNexProcessInstaller = new ServiceProcessInstaller();
            this.RaldeNexInstaller = new ServiceInstaller();
            //
            // RaldeNexProcessInstaller
            //
            this.RaldeNexProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.RaldeNexProcessInstaller.Password = null;
            this.RaldeNexProcessInstaller.Username = null;
            this.RaldeNexProcessInstaller.AfterInstall += new InstallEventHandler(this.RaldeNexProcessInstaller_AfterInstall);
            //
            // RaldeNexInstaller
            //
            this.RaldeNexInstaller.Description = "一事通登录服务，提供用户证书操作";
            this.RaldeNexInstaller.DisplayName = "RaldeNex";
            this.RaldeNexInstaller.ServiceName = "RaldeNex";
            this.RaldeNexInstaller.StartType = ServiceStartMode.Automatic;
            this.RaldeNexInstaller.AfterInstall += new InstallEventHandler(this.RaldeNexInstaller_AfterInstall);
            //
            // ProjectInstaller
            //
            this.Installers.AddRange(new Installer[] {
            this.RaldeNexProcessInstaller,
            this.RaldeNexInstaller});
        }
    }
}
