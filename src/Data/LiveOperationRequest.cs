/*
 * Holds the per-request state of a cloud operation built on the Live SDK: owner, error text,
 * cancellation source and token, progress reporter, a wait handle and a creation time. Setting
 * OperationState is the only member with behaviour. A real change first calls the state-changed
 * callback, then on COMPLETED or FAILURE calls RequestCompleted with true or false. Dispose only
 * drops references, so no callback fires after it. RequestAvailableRequest pairs a resource id, -1
 * until set, with its creation time.
 */
using System;

using System.Threading;

using Microsoft.Live;

namespace SmartClipboardBRIVERIA.Data
{
    public class CloudRequest : IDisposable
    {
        protected bool _enqueue = false;

        protected string _owner = string.Empty;
        protected string _errorMsg = string.Empty;

        protected CancellationTokenSource _cancellationTokenSource;
        protected CancellationToken _cancellationToken;
        protected IProgress<LiveOperationProgress> _progressHandler;
        protected WaitHandle _resourceHandle;

        private Action<object, OperationState> _operationStateChangedCallback;
        private Action<object, bool> _requestCompleted;

        /// <summary>
        /// Set once when the object is constructed, in local time; TimeStamp has no setter.
        /// </summary>
        private DateTime _timeStamp = DateTime.Now;
        protected OperationState _operationState = OperationState.NOT_STARTED;

        public bool Enqueue
        {
            get { return _enqueue; }
            set { _enqueue = value; }
        }

        
        public string Owner
        {
            get { return _owner; }
            set { _owner = value; }
        }

        public CancellationTokenSource CancellationTokenSource
        {
            get { return _cancellationTokenSource; }
            set { _cancellationTokenSource = value; }
        }

        public CancellationToken CancellationToken
        {
            get { return _cancellationToken; }
            set { _cancellationToken = value; }
        }

        public IProgress<LiveOperationProgress> ProgressHandler
        {
            get { return _progressHandler; }
            set { _progressHandler = value; }
        }

        public string ErrorMsg
        {
            get { return _errorMsg; }
            set { _errorMsg = value; }
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }

        public WaitHandle ResourceHandle
        {
            get { return _resourceHandle; }
            set { _resourceHandle = value; }
        }

        public Action<object, OperationState> OperationStateChangeCallback
        {
            get { return _operationStateChangedCallback; }
            set
            {
                _operationStateChangedCallback = value;
            }
        }

        public Action<object, bool> RequestCompleted
        {
            get { return _requestCompleted; }
            set { _requestCompleted = value; }
        }

        public OperationState OperationState
        {
            get
            {
                return _operationState;
            }
            set
            {
                // Assigning the current state again does nothing, so each callback runs once per
                // real change.
                if (_operationState == value)
                    return;

                _operationState = value;

                // The new state is stored before this call, and exceptions from this callback are
                // not caught, so they reach the code that set the property.
                if (_operationStateChangedCallback != null)
                    _operationStateChangedCallback(this, _operationState);

                // Exceptions from RequestCompleted are swallowed, so a failing completion handler
                // cannot undo or interrupt the state change.
                if (value == OperationState.COMPLETED)
                {
                    if (RequestCompleted != null)
                    {
                        try
                        {
                            this.RequestCompleted(this, true);
                        }
                        catch (Exception e)
                        {
                        }
                    }
                }
                else
                    if (value == OperationState.FAILURE)
                    {
                        if (RequestCompleted != null)
                        {
                            try
                            {
                                this.RequestCompleted(this, false);
                            }
                            catch (Exception e)
                            {
                            }
                        }

                    }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only clears references and the two strings. The token source and wait handle are not
        /// cancelled or disposed here, and a later state change reaches no callback.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this._cancellationTokenSource != null)
                    _cancellationTokenSource = null;

                if (_operationStateChangedCallback != null)
                    _operationStateChangedCallback = null;

                if (_progressHandler != null)
                    _progressHandler = null;

                if (_requestCompleted != null)
                    _requestCompleted = null;

                if (_resourceHandle != null)
                    _resourceHandle = null;

                _errorMsg = null;
                _owner = null;
            }
        }
    }

    public class RequestAvailableRequest
    {
        /// <summary>
        /// Stays -1 until a caller assigns a resource id.
        /// </summary>
        private int _resourceID = -1;
        private DateTime _timeStamp = DateTime.Now;

        public int ResourceID
        {
            get { return _resourceID; }
            set { _resourceID = value; }
        }

        public DateTime TimeStamp
        {
            get { return _timeStamp; }
        }
    }
}
