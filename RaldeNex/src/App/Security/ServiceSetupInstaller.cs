/*
 * Configures a Windows service install: RunInstaller(true) makes install tooling construct this
 * class, whose InitializeComponent builds a process installer and a service installer, sets them
 * from stored values and hands both, as an array, to this installer's collection. The constructor
 * then attaches OnInstalled, which acts on a ServiceController built from the service installer.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace App.Security
{
	[RunInstaller(true)]
	public sealed class ServiceSetupInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components;
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller serviceInstaller;
		public ServiceSetupInstaller()
		{
			InitializeComponent();
			InstanceHolder095.Invoke(this, new System.Configuration.Install.InstallEventHandler(OnInstalled));
		}
		private void OnInstalled(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			try
			{
				System.ServiceProcess.ServiceController controller = Gimbal.Invoke(InstanceHolder1312.Call(serviceInstaller));
				try
				{
					InstanceHolder0802.Call(controller);
				}
				finally
				{
					// The finally step runs even if the inner call throws, so a null controller is
					// skipped here.
					if (controller != null)
					{
						InstanceHolder0272.Call(controller);
					}
				}
			}
			catch (System.Exception ex)
			{
				// Any failure is passed to SecureFileWriter and then rethrown, so the install
				// still fails.
				SecureFileWriter.WriteProtectedFile(Drift.Call(ex));
				throw ex;
			}
		}
		private void OnServiceInstalled(object sender, System.Configuration.Install.InstallEventArgs e)
		{
		}
		private void OnServiceProcessInstalled(object sender, System.Configuration.Install.InstallEventArgs e)
		{
		}
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					InstanceHolder0272.Call(components);
				}
			}
			InstanceHolder026.Invoke(this, disposing);
		}
		private void InitializeComponent()
		{
			serviceProcessInstaller = InstanceHolder133.Invoke();
			serviceInstaller = SharedHolder035.Invoke();
			Hazel.Call(serviceProcessInstaller, (System.ServiceProcess.ServiceAccount)BlobReader.ReadInt32(3196));
			InstanceHolder041.Call(serviceProcessInstaller, DefaultValues.ValueHolder);
			InstanceHolder1232.Call(serviceProcessInstaller, DefaultValues.ValueHolder);
			InstanceHolder095.Call(serviceProcessInstaller, new System.Configuration.Install.InstallEventHandler(OnServiceProcessInstalled));
			InstanceHolder0392.Call(serviceInstaller, BlobStringReader.ReadInternedString(5041));
			Abacus.Call(serviceInstaller, BlobStringReader.ReadInternedString(5074));
			InstanceHolder0742.Call(serviceInstaller, BlobStringReader.ReadInternedString(5074));
			InstanceHolder068.Call(serviceInstaller, (System.ServiceProcess.ServiceStartMode)BlobReader.ReadInt32(3200));
			InstanceHolder095.Call(serviceInstaller, new System.Configuration.Install.InstallEventHandler(OnServiceInstalled));
			System.Configuration.Install.InstallerCollection installers = Ridge.Invoke(this);
			System.Configuration.Install.Installer[] items = InstallerArrayFactory.Create(BlobReader.ReadInt32(3204));
			items[BlobReader.ReadInt32(3208)] = serviceProcessInstaller;
			items[BlobReader.ReadInt32(3212)] = serviceInstaller;
			InstallerCollectionProxy.Call(installers, items);
		}
	}
}
