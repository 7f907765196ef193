/*
 * Names the worker as the AR process; processing waits one second, logs completion, then records a
 * completed count.
 */
using System.Threading.Tasks;
using QXLib;

namespace MeldeTec {
    public class BCProcessAR: BCProcessWorker {
        public override void InitialProcessName()
        {
            ProcessName = BCProcessName.ARProcess;
        }

        public override async Task ProcessAsync()
        {
            await Task.Delay(1000);
            await QXLog.AddLogAsync($"AR processing completed for ProcessName: {ProcessParameter.ProcessName}");
            // The count is fixed at ten and is not derived from any work done.
            this.CompleteCount = 10;
        }
    }
}
