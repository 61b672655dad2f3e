/*
 * Hosts one AutoUpdate instance inside a Windows service: it is started when the service starts,
 * and stopped and then disposed when the service stops. RunAsConsoleApp runs the same start and
 * stop path interactively by calling OnStart with null arguments and waiting for Enter before
 * calling OnStop. The constructor creates the instance, and both paths share it.
 */
using PrivacyWall.Common;
using System;

namespace AutoUpdateService
{
    public class AutoUpdateService : System.ServiceProcess.ServiceBase
    {
        #region Private Fields

        /// <summary>
        /// Created once in the constructor and disposed in OnStop, so its lifetime ends at the
        /// first stop.
        /// </summary>
        private readonly AutoUpdate _autoUpdate;

        #endregion Private Fields

        #region Private Members
        private System.ComponentModel.IContainer components;

        #endregion Private Members

        #region Constructors

        public AutoUpdateService()
        {
            InitializeComponent();
            _autoUpdate = new AutoUpdate();
        }

        #endregion Constructors

        #region Protected Methods

        protected override void OnStart(string[] args)
        {
            EventLogger.Info("Service started successfully");
            _autoUpdate.Start();
        }

        protected override void OnStop()
        {
            // Stop comes before Dispose so the updater is halted before its resources are
            // released.
            _autoUpdate.Stop();
            _autoUpdate.Dispose();
            EventLogger.Info("Service stopped successfully");
        }

        #endregion Protected Methods

        #region Public Methods

        public void RunAsConsoleApp()
        {
            // OnStart never reads args, so null is harmless here.
            OnStart(null);
            Console.WriteLine("Desktop Proxy AutoUpdate service started");
            Console.WriteLine("Press <ENTER> to stop...");
            Console.ReadLine();
            OnStop();
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Nothing in this class assigns components, so it stays null unless designer code adds
            // one.
            if (disposing && (components != null)) 
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion Protected Methods

        #region Windows Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "AutoUpdateService";
        }

        #endregion Windows Component Designer generated code
    }
}
