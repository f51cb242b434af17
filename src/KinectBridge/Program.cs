/// <summary>
/// The console start of KinectBridge.exe. Log lines and errors pass through Safe, so the pairing
/// token never shows. While the run goes on, R asks for reselection and A toggles automatic
/// reacquisition; Ctrl+C stops the run. A failed run prints why and exits with 1.
/// </summary>
static partial class Bridge { static int Main(string[] args){using(var stop=new System.Threading.CancellationTokenSource()){Log=line=>System.Console.WriteLine(Safe(line));System.Console.CancelKeyPress+=(s,e)=>{e.Cancel=true;stop.Cancel();};var run=Run(args,stop.Token);
 try{while(!run.Wait(50))if(!System.Console.IsInputRedirected&&System.Console.KeyAvailable){var key=System.Console.ReadKey(true).Key;if(key==System.ConsoleKey.R)System.Threading.Interlocked.Exchange(ref ResetRequested,1);else if(key==System.ConsoleKey.A){Automatic=!Automatic;System.Console.WriteLine("[SYREREX] Automatic reacquisition "+(Automatic?"ON":"OFF")+".");}}return 0;}
 catch(System.AggregateException e)when(stop.IsCancellationRequested&&e.InnerException is System.OperationCanceledException){return 0;}
 catch(System.AggregateException e){System.Console.Error.WriteLine(Safe(e.InnerException.Message));return 1;}}}}
