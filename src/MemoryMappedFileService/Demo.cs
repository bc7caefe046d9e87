/*
 * Sample MemoryMappedService subclass. Its name properties return the base values unchanged. Start
 * launches the configured program with its parameters and prints the new process id. Stop kills
 * the process recorded in ProcessId and then marks the operation as stopped.
 */
using System;

namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    //只是一个Demo
    public class Demo : MemoryMappedService
    {
        public Demo(MemoryMappedAppService memoryMappedAppService, int platId, string platCode) : base(memoryMappedAppService, platId, platCode)
        {
        }

        public override string ServiceName
        {
            get
            {
                return base.ServiceName;
            }
        }

        public override string ServiceMapName
        {
            get
            {
                return base.ServiceMapName;
            }
        }

        protected override void Start()
        {
            using (System.Diagnostics.Process proc = new System.Diagnostics.Process())
            {
                proc.StartInfo.FileName = MemoryMappedAppServiceConfig.Run;
                proc.StartInfo.Arguments = MemoryMappedAppServiceConfig.Param;

                // Leaving the using block disposes only the Process object; the started program
                // keeps running.
                if (proc.Start())
                {
                    Console.Write("启动进程Id:" + proc.Id);
                }
            }
        }

        protected override void Stop()
        {
            if (ProcessId != null)
            {
                System.Diagnostics.Process.GetProcessById(ProcessId.Value).Kill();
            }

            Operation = OperationBehave.Stop;
        }
    }
}
