/*
 * Blocks the calling thread until a dispatcher operation reports Completed or Aborted, waiting up
 * to one second per call to Wait and swallowing any exception the wait throws.
 */
using System;
using System.Windows.Threading;

namespace SmartClipboardBRIVERIA {
    public static class StaticThreadTool {
        public static void WaitDispatcherOperation(DispatcherOperation operation) {
            DispatcherOperationStatus status = operation.Status;
            try {
                while (status != DispatcherOperationStatus.Completed && status != DispatcherOperationStatus.Aborted) {
                    status = operation.Wait(TimeSpan.FromMilliseconds(1000));
                }
            }
            catch {
            }
        }
    }
}
