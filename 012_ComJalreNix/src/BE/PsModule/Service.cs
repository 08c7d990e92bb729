/*
 * Gives PowerShell cmdlets to get, start, stop and restart the Windows service whose name
 * DALVIRENModule.GetServiceName returns. Each cmdlet first sets up output and checks for admin
 * rights, then hands off to ServiceHelper and turns any exception into a terminating error.
 * ServiceHelper opens its own ServiceController for each operation and disposes it afterwards. The
 * private stop and start steps wait up to five seconds for the target status and write the
 * controller again once it is reached.
 */
using System;
using System.Management.Automation;
using System.ServiceProcess;

namespace Com.JalreNix.BE.PsModule
{
    [Cmdlet(VerbsCommon.Get, "DalvirenService")]
    [OutputType(typeof(ServiceController))]
    public class GetDALVIRENService : System.Management.Automation.Cmdlet
    {
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                // This controller isn't disposed here, because it is the object handed to the
                // pipeline.
                ServiceController srv = new ServiceController(DALVIRENModule.GetServiceName());
                WriteObject(srv);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }

    [Cmdlet(VerbsLifecycle.Restart, "DalvirenService")]
    [OutputType(typeof(ServiceController[]))]
    public class RestartDALVIRENService : System.Management.Automation.Cmdlet
    {
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                ServiceHelper.RestartService(this);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }

    [Cmdlet(VerbsLifecycle.Stop, "DalvirenService")]
    [OutputType(typeof(ServiceController))]
    public class StopDALVIRENService : System.Management.Automation.Cmdlet
    {
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                ServiceHelper.StopService(this);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }
    }


    [Cmdlet(VerbsLifecycle.Start, "DalvirenService")]
    [OutputType(typeof(ServiceController))]
    public class StartDALVIRENService : System.Management.Automation.Cmdlet
    {
        protected override void BeginProcessing()
        {
            DALVIRENModule.InitOutput(this);
            DALVIRENModule.CheckAdminPrivileges(this);
        }

        protected override void ProcessRecord()
        {
            try
            {
                ServiceHelper.StartService(this);
            }
            catch (Exception ex)
            {
                ThrowTerminatingError(DALVIRENModule.CreateErrorRecord(ex));
            }
        }

    }

    /// <summary>
    /// The helpers accept a null cmdlet, in which case they skip all output and verbose messages.
    /// </summary>
    class ServiceHelper
    {
        static internal void RestartService(Cmdlet cmdlet)
        {
            // Writes the controller before stopping, and the stop and start steps can each write
            // it again, so one restart can output the same object up to three times.
            using (ServiceController srv = new ServiceController(DALVIRENModule.GetServiceName()))
            {
                if(cmdlet!=null)
                    cmdlet.WriteObject(srv);
                
                // Stop comes before start, on the same controller, so the start step sees the
                // status left by the stop wait.
                _StopService(cmdlet, srv);
                _StartService(cmdlet, srv);
            }
        }

        static internal void StopService(Cmdlet cmdlet)
        {
            string srvName = DALVIRENModule.GetServiceName();
            using (ServiceController srv = new ServiceController(srvName))
            {
                if(cmdlet != null) cmdlet.WriteVerbose("Service " + srvName + ": " + srv.Status);
                _StopService(cmdlet, srv);
            }
        }

        static internal void StartService(Cmdlet cmdlet)
        {
            string srvName = DALVIRENModule.GetServiceName();
            using (ServiceController srv = new ServiceController(srvName))
            {
                if (cmdlet != null) cmdlet.WriteVerbose("Service " + srvName + ": " + srv.Status);
                _StartService(cmdlet, srv);
            }
        }
        static void _StopService(Cmdlet cmdlet, ServiceController service)
        {
            string srvName = DALVIRENModule.GetServiceName();
            // WaitForStatus throws System.ServiceProcess.TimeoutException when the status isn't
            // reached within these 5 seconds. The calling cmdlet turns that into a terminating
            // error.
            TimeSpan sspan = TimeSpan.FromMilliseconds(5000);

            // Stop is only requested when the service isn't already stopped or stopping, but the
            // wait below happens in every case.
            if (service.Status != ServiceControllerStatus.Stopped && service.Status != ServiceControllerStatus.StopPending)
            {
                if (cmdlet != null) cmdlet.WriteVerbose("Stopping " + srvName + "...");
                service.Stop();
            }
            service.WaitForStatus(ServiceControllerStatus.Stopped, sspan);
            // WaitForStatus refreshes the cached Status, so the controller is only written once
            // the stop is confirmed.
            if(cmdlet != null && service.Status == ServiceControllerStatus.Stopped)
                cmdlet.WriteObject(service);
        }

        static void _StartService(Cmdlet cmdlet, ServiceController service)
        {
            string srvName = DALVIRENModule.GetServiceName();
            TimeSpan sspan = TimeSpan.FromMilliseconds(5000);

            // Start is skipped when the service is running or already starting or resuming. Any
            // other status, including Stopped, sends a start request.
            if (service.Status != ServiceControllerStatus.Running && service.Status != ServiceControllerStatus.StartPending && service.Status != ServiceControllerStatus.ContinuePending)
            {
                if (cmdlet != null) cmdlet.WriteVerbose("Starting " + srvName + "...");
                service.Start();
            }

            // Same 5-second limit as the stop step: a timeout throws, and success writes the
            // controller.
            service.WaitForStatus(ServiceControllerStatus.Running, sspan);
            if (cmdlet != null && service.Status == ServiceControllerStatus.Running)
                cmdlet.WriteObject(service);
        }
    }
}
