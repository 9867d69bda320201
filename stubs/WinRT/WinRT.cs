// Stand-in for the Windows Runtime APIs the browser redirector calls (Windows.Foundation,
// Windows.ApplicationModel, Windows.ApplicationModel.AppService, Windows.Management.Deployment).
// The app service of this machine reads one request per line from standard input ("key=value"),
// raises RequestReceived, writes each response to standard output ("key=value" per entry) and closes
// at end of input. There are no app packages here: package deployment completes with an error.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void AsyncOperationWithProgressCompletedHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Started,
        Completed,
        Canceled,
        Error
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> Completed { get; set; }

        AsyncStatus Status { get; }

        Exception ErrorCode { get; }

        TResult GetResults();
    }

    /// <summary>An operation that has finished when it is handed out: a handler set on it is called at once.</summary>
    internal class CompletedOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly TResult _result;

        public CompletedOperation(TResult result, AsyncStatus status, Exception error)
        {
            _result = result;
            Status = status;
            ErrorCode = error;
        }

        public AsyncStatus Status { get; }

        public Exception ErrorCode { get; }

        public TResult GetResults() => _result;

        AsyncOperationCompletedHandler<TResult> IAsyncOperation<TResult>.Completed
        {
            get => null;
            set => value?.Invoke(this, Status);
        }

        AsyncOperationWithProgressCompletedHandler<TResult, TProgress> IAsyncOperationWithProgress<TResult, TProgress>.Completed
        {
            get => null;
            set => value?.Invoke(this, Status);
        }
    }
}

namespace Windows.Foundation.Collections
{
    public class ValueSet : Dictionary<string, object>
    {
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string FamilyName { get; } = "Mitalix.VelreBex_stand-in";
    }

    public class Package
    {
        public static Package Current { get; } = new Package();

        public PackageId Id { get; } = new PackageId();
    }
}

namespace Windows.ApplicationModel.AppService
{
    using Windows.Foundation;
    using Windows.Foundation.Collections;

    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown
    }

    public enum AppServiceResponseStatus
    {
        Success
    }

    public class AppServiceClosedEventArgs
    {
    }

    public class AppServiceRequest
    {
        public ValueSet Message { get; } = new ValueSet();

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            lock (Console.Out)
            {
                foreach (KeyValuePair<string, object> entry in message)
                {
                    Console.Out.WriteLine("{0}={1}", entry.Key, entry.Value);
                }

                Console.Out.Flush();
            }

            return new CompletedOperation<AppServiceResponseStatus, object>(AppServiceResponseStatus.Success, AsyncStatus.Completed, null);
        }
    }

    public class AppServiceRequestReceivedEventArgs
    {
        public AppServiceRequest Request { get; } = new AppServiceRequest();
    }

    public class AppServiceConnection : IDisposable
    {
        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            new Thread(ReadRequests) { IsBackground = true }.Start();
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        private void ReadRequests()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                int separator = line.IndexOf('=');
                if (separator <= 0)
                {
                    continue;
                }

                var args = new AppServiceRequestReceivedEventArgs();
                args.Request.Message.Add(line.Substring(0, separator), line.Substring(separator + 1));
                RequestReceived?.Invoke(this, args);
            }

            ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }

        public void Dispose()
        {
        }
    }
}

namespace Windows.Management.Deployment
{
    using Windows.Foundation;

    public enum DeploymentOptions
    {
        None = 0
    }

    public struct DeploymentProgress
    {
    }

    public class DeploymentResult
    {
        public string ErrorText { get; set; }

        public Exception ExtendedErrorCode { get; set; }
    }

    public class PackageManager
    {
        public IAsyncOperationWithProgress<DeploymentResult, DeploymentProgress> AddPackageAsync(Uri packageUri, IEnumerable<Uri> dependencyPackageUris, DeploymentOptions deploymentOptions)
        {
            var error = new NotSupportedException("App packages cannot be deployed on this machine: " + packageUri);
            return new CompletedOperation<DeploymentResult, DeploymentProgress>(new DeploymentResult { ErrorText = error.Message, ExtendedErrorCode = error }, AsyncStatus.Error, error);
        }
    }
}
