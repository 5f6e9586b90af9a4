using System;
using System.Threading;

namespace Nokia.ApplicationService.Services
{
    /// <summary>
    /// Base of a service run by an <see cref="IMainService"/>
    /// </summary>
    public abstract class Service : MarshalByRefObject, IDisposable
    {
        private Thread worker;

        /// <summary>
        /// Gets the machine's Common Files folder
        /// </summary>
        public static string CommonFilesFolder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles); }
        }

        /// <summary>
        /// Gets a value indicating whether <see cref="DoWork"/> keeps running
        /// </summary>
        protected bool IsRunning { get; private set; }

        /// <summary>
        /// Initializes the service and runs <see cref="DoWork"/> on its own thread.
        /// </summary>
        /// <param name="mainService">The hosting program</param>
        public void Start(IMainService mainService)
        {
            Init(mainService);
            IsRunning = true;
            worker = new Thread(DoWork);
            worker.Start();
        }

        /// <summary>
        /// Ends <see cref="DoWork"/> and waits for it.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            worker.Join();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected abstract void Init(IMainService mainService);

        protected abstract void DoWork();
    }
}
