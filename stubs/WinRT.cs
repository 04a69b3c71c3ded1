// Stand-in for the Windows SDK's WinRT types (Windows.Foundation, Windows.Storage,
// Windows.ApplicationModel.DataTransfer), which no registry here serves and Mono can't load.
// Only the members that Program.cs uses. StorageFile.GetFileFromPathAsync really opens the file;
// the data-transfer types only hold what is set, since only the Windows share broker creates them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }
        Exception ErrorCode { get; }
        TResult GetResults();
    }
}

namespace Windows.Storage
{
    public interface IStorageItem
    {
    }

    public sealed class StorageFile : IStorageItem
    {
        readonly string _path;

        StorageFile(string path)
        {
            _path = path;
        }

        // Opens the file for reading on a thread-pool thread; completes with the file, or with
        // AsyncStatus.Error and the exception as ErrorCode.
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            OpenOperation op = new OpenOperation();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    using (File.OpenRead(path))
                    {
                    }
                    op.Finish(AsyncStatus.Completed, new StorageFile(path), null);
                }
                catch (Exception ex)
                {
                    op.Finish(AsyncStatus.Error, null, ex);
                }
            });
            return op;
        }

        sealed class OpenOperation : IAsyncOperation<StorageFile>
        {
            readonly object _gate = new object();
            AsyncStatus _status = AsyncStatus.Started;
            AsyncOperationCompletedHandler<StorageFile> _completed;
            StorageFile _result;

            public Exception ErrorCode { get; private set; }

            // A handler set after completion is called at once; either way it is called once.
            public AsyncOperationCompletedHandler<StorageFile> Completed
            {
                get { return _completed; }
                set
                {
                    lock (_gate)
                    {
                        _completed = value;
                        if (_status == AsyncStatus.Started)
                        {
                            return;
                        }
                    }
                    value(this, _status);
                }
            }

            public StorageFile GetResults()
            {
                return _result;
            }

            internal void Finish(AsyncStatus status, StorageFile result, Exception error)
            {
                AsyncOperationCompletedHandler<StorageFile> handler;
                lock (_gate)
                {
                    _result = result;
                    ErrorCode = error;
                    _status = status;
                    handler = _completed;
                }
                if (handler != null)
                {
                    handler(this, status);
                }
            }
        }
    }
}

namespace Windows.ApplicationModel.DataTransfer
{
    public sealed class DataTransferManager
    {
        /// <summary>
        /// Nothing in this stub raises DataRequested; in Windows the share broker raises it when
        /// the share UI opens.
        /// </summary>
        public event TypedEventHandler<DataTransferManager, DataRequestedEventArgs> DataRequested;
    }

    public sealed class DataRequestedEventArgs
    {
        public DataRequest Request { get; } = new DataRequest();
    }

    public sealed class DataRequest
    {
        public DataPackage Data { get; } = new DataPackage();

        public DataRequestDeferral GetDeferral()
        {
            return new DataRequestDeferral();
        }
    }

    public sealed class DataRequestDeferral
    {
        /// <summary>
        /// The empty body just returns in this stub; in Windows, Complete tells the share broker
        /// that the data for a deferred request is ready.
        /// </summary>
        public void Complete()
        {
        }
    }

    public sealed class DataPackagePropertySet
    {
        public string Title { get; set; }
    }

    public sealed class DataPackage
    {
        IEnumerable<IStorageItem> _storageItems;
        string _text;

        public DataPackagePropertySet Properties { get; } = new DataPackagePropertySet();

        /// <summary>
        /// SetStorageItems and SetText here only store the value, which nothing reads back; in
        /// Windows they put the data in the package offered to share targets.
        /// </summary>
        public void SetStorageItems(IEnumerable<IStorageItem> value)
        {
            _storageItems = value;
        }

        public void SetText(string value)
        {
            _text = value;
        }
    }
}
