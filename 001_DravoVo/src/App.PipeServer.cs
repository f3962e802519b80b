using DravoVo.Utils;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DravoVo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, INotifyPropertyChanged
    {
        /// <summary>
        /// Запускает сервер именованного канала (Pipe) и передаёт полученные команды через Messenger.
        /// </summary>
        private async Task StartServicePipeMonitoring()
        {
            // The outer loop rebuilds the pipe after any failure, so a fault ends one server
            // instance, not monitoring itself.
            while (true)
            {
                NamedPipeServerStream pipeServer = null;
                StreamReader reader = null;
                try
                {
                    // The name a second copy sends to (OnStartup): this process's name.
                    string pipeName = System.Diagnostics.Process.GetCurrentProcess().ProcessName + "PipeServer";
                    // maxNumberOfServerInstances = 1, so a second client waits until the current
                    // one is disconnected.
                    pipeServer = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

                    while (true)
                    {
                        await pipeServer.WaitForConnectionAsync();

                        if (pipeServer.IsConnected)
                        {
                            // A reader per connection: each sender starts with a byte-order mark,
                            // which a reader detects only at its own start. The pipe stays open
                            // for the next connection, so the old reader is not disposed.
                            reader = new StreamReader(pipeServer);
                            Task<string> readTask = reader.ReadLineAsync();
                            string command = string.Empty;

                            using (var timeoutSource = new CancellationTokenSource())
                            {
                                // A client that connects but sends no full line within one second
                                // throws, which is logged and recreates the pipe.
                                Task completed = await Task.WhenAny(readTask, Task.Delay(TimeSpan.FromSeconds(1), timeoutSource.Token));
                                if (completed != readTask)
                                    throw new TimeoutException();

                                // Cancels the pending delay so its timer does not outlive a read
                                // that finished in time.
                                timeoutSource.Cancel();
                                command = await readTask;
                            }

                            // Drops anything after the first line, so only one command per
                            // connection is passed on.
                            reader.DiscardBufferedData();

                            if (!string.IsNullOrEmpty(command))
                                Messenger.Default.Notify("AppPipeCommand", new object[] { command });

                            Thread.Sleep(100);
                        }

                        if (pipeServer.IsConnected)
                            pipeServer.Disconnect();
                    }
                }
                catch (Exception ex)
                {
                    ServiceLocator.Default.Resolve<ILogger>()?.Error(ex);
                }
                finally
                {
                    reader?.Dispose();
                    pipeServer?.Dispose();
                    // Runs after every failure, keeping a failing pipe from retrying in a tight
                    // loop.
                    Thread.Sleep(2000);
                }
            }
        }
    }
}
