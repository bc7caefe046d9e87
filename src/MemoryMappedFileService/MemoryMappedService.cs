/*
 * Controls an external program through a 1024-byte named shared memory block guarded by a named
 * mutex. Both are named from the platform code and the service name, so every process set up for
 * the same service reaches the same block. The constructor opens or creates both objects and
 * writes PlatId and the current time. Each property takes the mutex, reads or writes one fixed
 * slot, and releases it. DoOperationBehaveSync and DoOperationBehaveAsyn write the requested
 * Operation and call the subclass's Start or Stop; CreateTimer then polls Status every 500 ms
 * until the target state, an exception or the configured Timeout.
 */
namespace VALRELIO.Services.AccessGate.Common.MemoryMappedFileService
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.MemoryMappedFiles;
    using System.Linq;
    using System.Security.AccessControl;
    using System.Text;
    using System.Threading;

    using VALRELIO.Services.AccessGate.Common.Queueger;
    using VALRELIO.Services.AccessGate.Common.SysConfig;

    /// <summary>
    /// 系统集成平台-共享内存控制的抽象基类(服务基类封装了系统集成的服务业务逻辑,派生类继承服务者,必须实现启动和停止方法,其他方法内部实现)
    /// 注:服务或进程不定义在平台引擎,引擎的配置由外部配置文件服务控制,当前仅限制为.net程序(包括.net客户端,web宿主,windows宿主服务)
    /// </summary>
    public abstract class MemoryMappedService : IDisposable
    {

        /// <summary>
        /// Named mutex shared by every process that opens this service; each shared-memory access
        /// below holds it for one slot.
        /// </summary>
        public Mutex mutex;
        /// <summary>
        /// Slots by byte offset: 128 PlatId (4 bytes), 132 StartBeginTime (8), 140 ProcessId (4),
        /// 144 StartEndTime (8), 152 ServiceRemarks (4-byte length plus up to 100 bytes), 256
        /// Status (4), 260 StatusMsg (4 plus 100), 364 Operation (4), 368 LastActivateTime (8).
        /// Every slot must stay within the 1024 bytes created at construction.
        /// </summary>
        public MemoryMappedFile mmf;
        public MemoryMappedAppService MemoryMappedAppServiceConfig;

        protected MemoryMappedService(string serviceName, string run, string param, int platId, string platCode)
            : this(new MemoryMappedAppService { Name = serviceName, Enabled = true, Param = param, Run = run }, platId, platCode)

        {

        }

        /// <summary>
        /// Weekly log under the log root. The constructor, the error paths and the timeout path
        /// write to it, and Dispose releases it.
        /// </summary>
        private Queueger logger = new Queueger(ConfigConstString.LogRoot, LogType.Weekly);

        protected MemoryMappedService(MemoryMappedAppService memoryMappedAppService, int platId, string platCode)
        {

            this.MemoryMappedAppServiceConfig = memoryMappedAppService;
            this.PlatId = platId;
            this.PlatCode = platCode;
            // Signed-in users (services, web hosts, consoles), the system and administrators; not
            // everyone, and not network logons.
            string sddlForm = "D:(A;OICI;GRGWGXFA;;;AU)(A;OICI;GRGWGXFA;;;SY)(A;OICI;GRGWGXFA;;;BA)";

            bool createNew;
            // OpenExisting throws when no mutex of this name exists or the rights can't be
            // granted; in either case the catch below creates the mutex with the restricted
            // descriptor.
            try
            {
                mutex = Mutex.OpenExisting(this.MutexLockName, MutexRights.FullControl);
                // Waits for any other holder, so the writes below don't interleave with another
                // process's access.
                mutex.WaitOne();
            }
            catch
            {
                var mutexSecurity = new MutexSecurity();
                mutexSecurity.SetSecurityDescriptorSddlForm(sddlForm);
                // Requests initial ownership. When createNew is true, this thread already owns the
                // mutex and must not wait.
                this.mutex = new Mutex(true, this.MutexLockName, out createNew, mutexSecurity);
                // Another process made it in between: this thread owns it only once it waits.
                if (!createNew)
                {
                    this.mutex.WaitOne();
                }
            }

            MemoryMappedFileSecurity mSecurity = new MemoryMappedFileSecurity();
            mSecurity.SetSecurityDescriptorSddlForm(sddlForm);

            // Creates the 1024-byte block or opens the existing one of the same name. When it is
            // opened, its other slots keep their contents, and only PlatId and LastActivateTime
            // are written below.
            this.mmf = MemoryMappedFile.CreateOrOpen(this.ServiceMapName, 1024, MemoryMappedFileAccess.ReadWrite, MemoryMappedFileOptions.None, mSecurity, HandleInheritability.Inheritable);

            MemoryMappedFileSecurity mappedFileSecurity = mmf.GetAccessControl();
            // Logs every explicit and inherited rule of the block's access list as NT account
            // names, once per construction.
            foreach (AccessRule<MemoryMappedFileRights> rule in mappedFileSecurity.GetAccessRules(true, true, typeof(System.Security.Principal.NTAccount)))
            {
                logger.Write("user:" + rule.IdentityReference + "right:" + rule.Rights + "type:" + rule.AccessControlType, MsgType.Information);
            }

            using (MemoryMappedViewStream stream = mmf.CreateViewStream(128, 4))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    writer.Write(this.PlatId);
                }
            }

            using (MemoryMappedViewStream stream = mmf.CreateViewStream(368, 8))
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    // Stamps offset 368 with the construction time as a Windows file time.
                    // LastActivateTime reads this slot, and the synchronous start compares it with
                    // the current time.
                    writer.Write(DateTime.Now.ToFileTime());
                }
            }
            // Released only after both writes, so another process holding the mutex never sees
            // PlatId without the new time.
            this.mutex.ReleaseMutex();

        }

        public virtual string ServiceName
        {
            get
            {
                return this.MemoryMappedAppServiceConfig.Name;
            }
        }

        public virtual string ServiceMapName
        {
            get
            {
                // The Global\ prefix places the block in the machine-wide namespace, so processes
                // in different sessions open the same object.
                return string.Format(@"Global\{0}", ObjectName);
            }
        }

        private string ObjectName
        {
            get
            {
                // The name is uppercased, so names that differ only in case share one block. For
                // example, PlatCode 'p1' with ServiceName 'Gate' gives 'VALRELIO.SERVER.P1.GATE'.
                return string.Format("VALRELIO.SERVER.{0}.{1}", this.PlatCode, this.ServiceName).ToUpper();
            }
        }

        public virtual string MutexLockName
        {
            get
            {
                // Uses the same object name behind a MUTEX: prefix, for example
                // 'Global\MUTEX:VALRELIO.SERVER.P1.GATE', so the mutex and the map never share a
                // name.
                return string.Format("Global\\MUTEX:{0}", ObjectName);
            }
        }

        /// <summary>
        /// 指定服务或进程[服务或进程的唯一标识,是安装服务器时数据库初始化控制项或产品说明建模分析的服务ID或进程ID]
        /// </summary>
        public int PlatId { get; private set; }
        /// <summary>
        /// 从应用程序配置GTP中读取指定服务或进程所属的平台编码
        /// </summary>
        public string PlatCode { get; private set; }

        /// <summary>
        /// 指定服务或进程启动操作开始时间(由操作者控制.服务启动前应先检查当前时间,应该与上次启动时间间隔为N(N>0)秒钟)
        /// </summary>
        public DateTime? StartBeginTime
        {
            get
            {
                // Each accessor waits and releases on its own, so several property reads in a row
                // are not one consistent snapshot.
                this.mutex.WaitOne();
                DateTime? beginTime;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(132, 8))
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        long value = reader.ReadInt64();
                        // A stored 0, which the setter writes for null, and any negative value
                        // both read back as null.
                        if (value < 1)
                        {
                            beginTime = null;
                        }
                        else
                        {
                            beginTime = DateTime.FromFileTime(value);
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        beginTime = null;
                    }

                }
                this.mutex.ReleaseMutex();
                return beginTime;
            }
            set
            {
                this.mutex.WaitOne();
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(132, 8))
                {
                    using (var writer = new BinaryWriter(stream))
                    {
                        if (value == null)
                        {
                            writer.Write((long)0);
                        }
                        else
                        {
                            // Stored as a file time, which counts 100 ns units from 1601 UTC; the
                            // getter decodes the same format with FromFileTime.
                            writer.Write(value.Value.ToFileTime());
                        }
                    }

                }
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 指定服务或进程的进程Ｉｄ
        /// </summary>
        public int? ProcessId
        {
            // This class has no setter for offset 140. A stored value below 1 reads as null, so 0
            // means no process.
            get
            {
                mutex.WaitOne();
                int? processId;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(140, 4))
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        processId = reader.ReadInt32();
                        if (processId < 1 && processId != null)
                        {
                            processId = null;
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        processId = null;
                    }

                }
                mutex.ReleaseMutex();
                return processId;
            }
        }

        /// <summary>
        /// 指定服务或进程启动操作结束时间
        /// </summary>
        public DateTime? StartEndTime
        {
            get
            {
                mutex.WaitOne();
                DateTime? endTime;
                // Read-only in this class. As with the start time, a stored value below 1 reads as
                // null.
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(144, 8))
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        long value = reader.ReadInt64();
                        if (value < 1)
                        {
                            endTime = null;
                        }
                        else
                        {
                            endTime = DateTime.FromFileTime(value);
                        }
                    }
                    catch (EndOfStreamException)
                    {
                        endTime = null;
                    }

                }
                mutex.ReleaseMutex();
                return endTime;
            }
        }

        /// <summary>
        /// 服务备注信息[说明:共享存储备注限制存储100字]
        /// </summary>
        public string ServiceRemarks
        {
            get
            {
                mutex.WaitOne();
                string str;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(152, 104))
                {
                    var reader = new BinaryReader(stream);

                    // The stored length is capped at 100 bytes, that is 50 UTF-16 characters. The
                    // view is 104 bytes so the 4-byte length fits in front of them.
                    int len = reader.ReadInt32();
                    str = Encoding.Unicode.GetString(reader.ReadBytes(len > 100 ? 100 : len));
                }
                mutex.ReleaseMutex();
                return str;
            }
        }

        /// <summary>
        /// 指定服务或进程状态
        /// </summary>
        public StatusBehave Status
        {
            get
            {
                mutex.WaitOne();
                StatusBehave status;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(256, 4))
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        status = (StatusBehave)reader.ReadInt32();
                    }
                    catch (EndOfStreamException)//首次访问该实例的发生异常(默认为初始化状态)
                    {
                        // A read past the end of the view counts as Stoped.
                        status = StatusBehave.Stoped;
                    }

                }
                mutex.ReleaseMutex();
                return status;
            }
            set
            {
                this.mutex.WaitOne();
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(256, 4))
                {
                    var writer = new BinaryWriter(stream);
                    writer.Write((int)value);
                }
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 服务或进程信息
        /// </summary>
        public string StatusMsg
        {
            get
            {
                mutex.WaitOne();
                string str;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(260, 104))
                {
                    var reader = new BinaryReader(stream);
                    int len = reader.ReadInt32();
                    str = Encoding.Unicode.GetString(reader.ReadBytes(len > 100 ? 100 : len));
                }
                mutex.ReleaseMutex();
                return str;
            }
            set
            {
                this.mutex.WaitOne();
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(260, 104))
                {
                    var writer = new BinaryWriter(stream);
                    // Encoded as UTF-16 and cut to 100 bytes. A 60-character message is 120 bytes,
                    // so only its first 50 characters are kept. Because 100 is even, the cut never
                    // splits a code unit, though it can split a surrogate pair.
                    var infoBytes = Encoding.Unicode.GetBytes(value).Take(100).ToArray();

                    // The length prefix holds the byte count the getter reads back. Bytes left by
                    // a longer earlier message stay in the slot past that count.
                    writer.Write(infoBytes.Length);
                    writer.Write(infoBytes);
                }
                this.mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 操作业务
        /// </summary>
        public OperationBehave Operation
        {
            get
            {
                mutex.WaitOne();
                OperationBehave operation;
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(364, 4))
                {
                    var reader = new BinaryReader(stream);
                    try
                    {
                        operation = (OperationBehave)reader.ReadInt32();
                    }
                    catch (EndOfStreamException)//首次访问该实例的发生异常(默认为初始化状态)
                    {
                        // A read past the end of the view counts as no operation.
                        operation = OperationBehave.None;
                    }

                }
                mutex.ReleaseMutex();
                return operation;
            }
            set
            {
                mutex.WaitOne();
                using (MemoryMappedViewStream stream = mmf.CreateViewStream(364, 4))
                {
                    var writer = new BinaryWriter(stream);
                    writer.Write((int)value);
                }
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// 最后一次运行时间
        /// </summary>
        public DateTime LastActivateTime
        {
            get
            {
                mutex.WaitOne();
                DateTime dateTime;
                using (var stream = mmf.CreateViewStream(368, 8))
                {
                    using (var reader = new BinaryReader(stream))
                    {
                        long ticks = reader.ReadInt64();
                        // The constructor writes this slot, so after construction it holds that
                        // time unless another process has written the slot since.
                        dateTime = DateTime.FromFileTime(ticks);
                    }
                }
                mutex.ReleaseMutex();
                return dateTime;

            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Also disposes the pending operation timer, so disposing during an operation stops
            // its polling. The named block itself lives on for any other process that still has it
            // open.
            if (logger != null)
            {
                logger.Dispose();
            }
            if (_dequeueTimer != null)
            {
                _dequeueTimer.Dispose();
            }

            if (mutex != null)
            {
                mutex.Dispose();
            }

            if (mmf != null)
            {
                mmf.Dispose();
            }
        }

        /// <summary>
        /// 非阻塞当前线程执行下一个代码
        /// </summary>
        /// <param name="operationBehave">指定操作对象服务启动或停止</param>
        /// <param name="callBackBeforeAction">操作前的回调方法(为空则不含任何回调)</param>
        /// <param name="callBackEndAction">操做过程完成后的返回方法(为空则不含任何回调)</param>
        [Obsolete("异步可能造成操作混乱，仅限于启动/停止单步操作，重启操作建议不要与其他组合")]
        public void DoOperationBehaveAsyn(OperationBehave operationBehave, Action<OperationBehave> callBackBeforeAction, Action<OperationBehave, StatusBehave> callBackEndAction)
        {
            Thread thread;
            if (callBackBeforeAction != null)
            {
                // Runs on the caller's thread before anything is written to the block.
                callBackBeforeAction(operationBehave);
            }

            // Written before Start or Stop is called, so the requested operation is recorded even
            // when the status check below skips the call.
            this.Operation = operationBehave;
            switch (operationBehave)
            {
                case OperationBehave.Start:
                    // Start is skipped while the shared status shows starting or in service. The
                    // start time is recorded only when Start actually runs.
                    if (this.Status != StatusBehave.Starting && this.Status != StatusBehave.Inserice)
                    {
                        this.Start();
                        StartBeginTime = DateTime.Now;
                    }
                    break;
                case OperationBehave.Stop:
                    // Stop is skipped when the status already shows stopping or stopped; the poll
                    // below then finishes at its first tick if Status reads Stoped.
                    if (this.Status != StatusBehave.Stopping && this.Status != StatusBehave.Stoped)
                    {
                        this.Stop();
                    }
                    break;
                // A restart is a stop whose end callback starts the service only if the stop ended
                // in Stoped. A timeout or an Abnormal result goes straight to the caller's
                // callback.
                case OperationBehave.ReStart:

                    //如果前一次是重启则启动服务
                    Action<OperationBehave, StatusBehave> callBackAfterStop = (operation, status) =>
                    {
                        if (status == StatusBehave.Stoped)
                        {
                            this.DoOperationBehaveAsyn(OperationBehave.Start, null, callBackEndAction);
                        }
                        else if (callBackEndAction != null)
                        {
                            callBackEndAction(operation, status);
                        }
                    };
                    // The stop and the start each wait for their own state; the restart needs no
                    // timer.
                    this.DoOperationBehaveAsyn(OperationBehave.Stop, null, callBackAfterStop);
                    // The nested stop has already created its own poll, so none is made here.
                    return;
            }

            // The thread only arms the polling timer and then ends. Nothing waits on autoEvent, so
            // the caller learns the outcome only through callBackEndAction.
            thread = new Thread((state) =>
            {
                var autoEvent = new AutoResetEvent(false);
                this.CreateTimer(operationBehave, autoEvent, callBackEndAction);
            });
            thread.Start();
        }


        /// <summary>
        /// 阻塞当前线程执行下一个代码
        /// </summary>
        /// <param name="operationBehave">指定操作对象服务启动或停止</param>
        /// <param name="callBackBeforeAction">操作前的回调方法(为空则不含任何回调)</param>
        /// <param name="callBackEndAction">操做过程完成后的返回方法(为空则不含任何回调)</param>
        public void DoOperationBehaveSync(OperationBehave operationBehave, Action<OperationBehave> callBackBeforeAction, Action<OperationBehave, StatusBehave> callBackEndAction)
        {
            // The field tracks only one operation timer; any earlier one is stopped and disposed
            // here. This is why a nested start inside a restart can dispose the timer whose
            // callback is still running.
            if (this._dequeueTimer != null)
            {
                _dequeueTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _dequeueTimer.Dispose();
                _dequeueTimer = null;
            }
            try
            {
                if (callBackBeforeAction != null)
                {
                    callBackBeforeAction(operationBehave);
                }

                this.Operation = operationBehave;
                switch (operationBehave)
                {
                    case OperationBehave.Start:
                        // Serialises the check and the Start call within this instance; other
                        // processes are coordinated only through the shared slots.
                        lock (_operationLock)
                        {
                            // An existing start time is kept, so repeated start requests don't
                            // move it.
                            if (this.StartBeginTime == null)
                            {
                                this.StartBeginTime = DateTime.Now;
                            }
                            bool processExist;
                            try
                            {
                                // A null ProcessId throws on .Value, and an unknown or exited id
                                // throws in GetProcessById; both cases count as no process.
                                Process.GetProcessById(this.ProcessId.Value);
                                processExist = true;
                            }
                            catch (Exception)
                            {
                                processExist = false;
                            }

                            // Starts when there is no process, when the block was stamped at least
                            // 5 minutes ago, or when the status is neither starting nor in
                            // service. For example, with LastActivateTime 10:00 and a request at
                            // 10:06, Start runs even with a live process in service. At 10:03,
                            // with a live process in service, it is skipped.
                            if (!processExist
                                || (this.LastActivateTime.AddMinutes(5) <= DateTime.Now
                                || (this.Status != StatusBehave.Starting && this.Status != StatusBehave.Inserice)))//是否开始时间已经超过5分钟,如果是不管当前进程状态是什么均启动
                            {
                                this.Start();
                            }
                        }
                        break;
                    case OperationBehave.Stop:
                        lock (_operationLock)
                        {
                            // The start time is cleared even when the status check below skips the
                            // Stop call.
                            this.StartBeginTime = null;//默认为取消
                            if (this.Status != StatusBehave.Stopping && this.Status != StatusBehave.Stoped)
                            {
                                this.Stop();
                            }
                        }
                        break;
                    // The stop-then-start chain matches the asynchronous form. Here, though, the
                    // start runs inside the stop poll's callback before that poll sets its event.
                    // The outer call therefore returns only after the nested start has finished,
                    // failed or timed out.
                    case OperationBehave.ReStart:
                        //若前一次是重启,则此处启动服务
                        Action<OperationBehave, StatusBehave> callBackAfterStop = (operation, status) =>
                        {
                            if (status == StatusBehave.Stoped)
                            {
                                this.DoOperationBehaveSync(OperationBehave.Start, null, callBackEndAction);
                            }
                            else if (callBackEndAction != null)
                            {
                                callBackEndAction(operation, status);
                            }
                        };
                        // This nested call does its own waiting, so returning here avoids a second
                        // timer and a second wait.
                        this.DoOperationBehaveSync(OperationBehave.Stop, null, callBackAfterStop);
                        return;
                }
                var autoEvent = new AutoResetEvent(false);
                this.CreateTimer(operationBehave, autoEvent, callBackEndAction);

                // Blocks until the poll sets the event: on reaching the target state, on timeout,
                // or on an exception during a poll.
                autoEvent.WaitOne();
            }
            catch (Exception ex)
            {
                // Any failure in the callbacks, Start, Stop or the shared-memory access marks the
                // service Abnormal in the block, clears the operation, stores the message and logs
                // it, then rethrows to the caller.
                var str = string.Format("服务{2}共享内存控制[操作:{0}]异常:{1}", operationBehave, ex.Message, this.ServiceMapName);
                this.Status = StatusBehave.Abnormal;
                this.Operation = OperationBehave.None;
                this.StatusMsg = str;
                this.logger.Write(str, MsgType.Error);
                throw;
            }
        }

        /// <summary>
        /// Held only around the status check and the Start or Stop call in the synchronous path,
        /// not during the wait.
        /// </summary>
        private object _operationLock = new object();
        /// <summary>
        /// Timer of the latest operation. CreateTimer sets it, and DoOperationBehaveSync and
        /// Dispose dispose it.
        /// </summary>
        private Timer _dequeueTimer;
        /// <summary>
        /// Called after the operation has been written. Its outcome is judged only by the Status
        /// that the poll reads back.
        /// </summary>
        protected abstract void Start();
        protected abstract void Stop();


        /// <summary>
        /// Polls the shared Status for one operation and reports the end through callBackEndAction
        /// and autoEvent; every ending path sets the event.
        /// </summary>
        private void CreateTimer(OperationBehave operationBehave, AutoResetEvent autoEvent, Action<OperationBehave, StatusBehave> callBackEndAction)
        {
            // The timeout is counted from this moment. With the default 30000 ms, the poll gives
            // up after about 60 ticks of 500 ms.
            DateTime beginTime = DateTime.Now;
            // Each operation stops its own timer: nested operations such as a restart run several.
            Timer timer = null;
            // Created with an infinite due time, so the callback can't run before the timer
            // variable and _dequeueTimer are assigned below.
            timer = new Timer((state) =>
            {
                var myEvent = (AutoResetEvent)state;
                try
                {
                    //当超过指定时间后认为超时
                    if (DateTime.Now >= beginTime.AddMilliseconds(this.MemoryMappedAppServiceConfig.Timeout))
                    {
                        // On timeout the service is marked Abnormal and the callback receives that
                        // status, so a restart whose stop times out never starts the service.
                        var str = string.Format("{1}[{0}]操作超时", operationBehave, this.ServiceName);
                        this.Status = StatusBehave.Abnormal;
                        this.Operation = OperationBehave.None;
                        this.StatusMsg = str;
                        this.logger.Write(str, MsgType.Warning);
                        timer.Change(Timeout.Infinite, Timeout.Infinite);

                        if (callBackEndAction != null)
                        {
                            callBackEndAction(operationBehave, this.Status);
                        }
                        myEvent.Set();
                        return;
                    }
                    Console.Write("提示:服务[{0}]状态{1},", this.ServiceName, this.Status);
                    switch (operationBehave)
                    {
                        case OperationBehave.Start:
                            if (this.Status == StatusBehave.Starting)
                            {
                                Console.WriteLine(@"正在启动 请稍候....");
                            }
                            // Only Inserice ends a start. Starting and every other status keep the
                            // poll running until the timeout.
                            if (this.Status == StatusBehave.Inserice)
                            {
                                // The operation and message in the block are cleared before the
                                // callback runs, so a callback that begins a new operation starts
                                // from cleared slots.
                                this.Operation = OperationBehave.None;
                                timer.Change(Timeout.Infinite, Timeout.Infinite);
                                this.StatusMsg = "";
                                if (callBackEndAction != null)
                                {
                                    callBackEndAction(operationBehave, Status);
                                }
                                myEvent.Set();
                            }
                            break;
                        case OperationBehave.Stop:
                            if (this.Status == StatusBehave.Stopping)
                            {
                                Console.WriteLine(@"正在停止 请稍候....");
                            }
                            // Only Stoped ends a stop; any other status keeps the poll running.
                            if (this.Status == StatusBehave.Stoped)
                            {
                                this.Operation = OperationBehave.None;
                                timer.Change(Timeout.Infinite, Timeout.Infinite);
                                this.StatusMsg = "";
                                if (callBackEndAction != null)
                                {
                                    callBackEndAction(operationBehave, Status);
                                }
                                myEvent.Set();
                            }
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // A restart's end callback may have begun the next operation, which disposed
                    // this timer.
                    if (timer == this._dequeueTimer)
                    {
                        timer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                    // An exception in a poll, including one thrown by callBackEndAction, ends the
                    // operation as Abnormal, with its message stored in StatusMsg.
                    this.Status = StatusBehave.Abnormal;
                    this.Operation = OperationBehave.None;
                    this.StatusMsg = string.Format("{1}[{0}]操作异常:{2}", operationBehave, this.ServiceName, ex.Message);
                    myEvent.Set();
                    this.logger.Write(ex, MsgType.Warning);
                }
            }, autoEvent, Timeout.Infinite, 500);
            this._dequeueTimer = timer;
            // The first poll runs after 10 ms, then every 500 ms until an ending path stops the
            // timer.
            timer.Change(10, 500);
        }

    }


    /// <summary>
    /// 系统集成平台-共享内存控制的基类,默认实现启动/停止程序均为启动/结束进程的创建
    /// </summary>
    public class DefaultMemoryMappedService : MemoryMappedService
    {
        public DefaultMemoryMappedService(string serviceName, string run, string param, int platId, string platCode)
            : base(serviceName, run, param, platId, platCode)
        {

        }

        public DefaultMemoryMappedService(MemoryMappedAppService memoryMappedAppService, int platId, string platCode)
            : base(memoryMappedAppService, platId, platCode)
        {

        }

        /// <summary>
        /// Returns without doing anything when the process recorded in ProcessId still exists.
        /// Otherwise it launches Run with Param.
        /// </summary>
        protected override void Start()
        {
            bool processExist = false;
            if (!(this.ProcessId == null || this.ProcessId.Value == 0))
            {
                try
                {
                    Process.GetProcessById(this.ProcessId.Value);
                    processExist = true;
                }
                catch
                {
                    processExist = false;
                }
            }

            if (processExist)
            {
                return;
            }

            // Disposing the Process object releases only its handle; the started program keeps
            // running. Its id is printed to the console but not written to the block.
            using (var process = new Process())
            using (var logger = new Queueger(ConfigConstString.LogRoot, LogType.Weekly))
            {
                process.StartInfo.FileName = this.MemoryMappedAppServiceConfig.Run;
                process.StartInfo.Arguments = this.MemoryMappedAppServiceConfig.Param;

                // Start returns false when no new process was created, and that case is also
                // logged at information level.
                if (process.Start())
                {
                    logger.Write("已启动服务进程（" + this.ServiceName + "）:" + process.StartInfo.FileName + " " + process.StartInfo.Arguments, MsgType.Information);
                    Console.Write("启动进程Id:" + process.Id);
                }
                else
                {
                    logger.Write("启动服务进程失败（" + this.ServiceName + "）:" + process.StartInfo.FileName + " " + process.StartInfo.Arguments, MsgType.Information);
                }
            }
        }

        protected override void Stop()
        {
            // Ends no process itself. It only writes Stop into the shared Operation slot, and the
            // CreateTimer poll finishes once the shared Status reads Stoped or the timeout passes.
            this.Operation = OperationBehave.Stop;
        }
    }


}
