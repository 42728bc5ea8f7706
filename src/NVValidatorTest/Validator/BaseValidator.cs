using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Threading;
using Interfaces.CashValidator;
using NVValidatorTest.Objects;
using NVValidatorTest.Utils;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Enums.Exceptions;
using NVValidatorTest.Validator.Events;

namespace NVValidatorTest.Validator
{
    /// <summary>
    /// Common base for serial note acceptor drivers. It holds the port settings, command and
    /// response buffers, the bill table, the poll thread handles and the event plumbing. Protocol
    /// commands are abstract. Payout, float and empty operations are virtual stubs that report "not
    /// supported".
    /// </summary>
    public abstract class BaseValidator : IDisposable, ICashValidator, IBaseCashValidator
    {
        #region Validator Protocol Variables
        // serial port variables
        protected SerialPort m_ComPort;
        protected int m_BaudRate;
        protected string m_PortName;
        protected int m_ReadTimeout;
        protected int m_WriteTimeout;

        // buffer variables
        protected byte[] m_CmdBuf;
        protected byte[] m_RspBuf;
        protected byte[] m_PartNum;
        protected byte[] m_SerialNum;
        protected byte[] m_AssetNum;
        protected ValidatorState _mValidatorCurState;
        /// <summary>
        /// Command and response buffers are allocated at this size, both in the constructor and
        /// again in Dispose.
        /// </summary>
        protected const int m_MaxBufLen = 255;
        protected const int m_MaxTabSize = 24;
        /// <summary>
        /// AutoResetEvent: each Set releases a single waiter and then resets by itself, so two Sets
        /// with no waiter between them count as one.
        /// </summary>
        public AutoResetEvent ChangePollStatusOnIdling { get; } = new AutoResetEvent(false);
        #endregion

        #region Miscellaneous Variables
        protected bool m_CallEventsAsync;
        #endregion

        /// <summary>
        /// Leaves the object unopened. A port name must be assigned through PortName before Open,
        /// because "-1" is only a placeholder.
        /// </summary>
        protected BaseValidator()
        {
            // init variables
            m_BaudRate = 9600;
            m_PortName = "-1";
            // SerialPort timeouts are in milliseconds, so a read or write waits at most 2 seconds.
            m_ReadTimeout = 2000;
            m_WriteTimeout = 2000;
            _mValidatorCurState = ValidatorState.Undefined;
            // Dispose recreates these buffers with the same sizes, so the two places must stay in
            // step.
            m_CmdBuf = new byte[m_MaxBufLen];
            m_RspBuf = new byte[m_MaxBufLen];
            m_PartNum = new byte[16];
            m_SerialNum = new byte[14];
            m_AssetNum = new byte[7];
            m_CallEventsAsync = true;
            m_PollThread = null;
            // Readonly: the table is cleared in Dispose but never replaced, so references to it
            // stay valid.
            m_MapBillTab = new Dictionary<int, BillInfo>();
            m_ComPort = new SerialPort();
            // Manual reset keeps the signal set until Dispose resets it, so the poll loop cannot
            // miss it between checks.
            m_ExitEvent = new ManualResetEvent(false);

            // setup asynchronous events
            m_AsyncOperation = AsyncOperationManager.CreateOperation(null);
            // Each handler is stored once as a SendOrPostCallback, so posting an event does not
            // build a new delegate every time.
            m_OnPowerUpCallback = OnPowerUpCallback;
            m_OnInitializingCallback = OnInitializingCallback;
            m_OnIdlingCallback = OnIdlingCallback;
            m_OnAcceptingBillCallback = OnAcceptingBillCallback;
            m_OnStackingBillCallback = OnStackingBillCallback;
            m_OnReturningBillCallback = OnReturningBillCallback;
            m_OnHoldingBillCallback = OnHoldingBillCallback;
            m_OnDisabledCallback = OnDisabledCallback;
            m_OnBusyCallback = OnBusyCallback;
            m_OnRejectingBillCallback = OnRejectingBillCallback;
            m_OnCassetteFullCallback = OnCassetteFullCallback;
            m_OnCassetteRemovedCallback = OnCassetteRemovedCallback;
            m_OnBillJammedCallback = OnBillJammedCallback;
            m_OnCheatedCallback = OnCheatedCallback;
            m_OnPauseCallback = OnPauseCallback;
            m_OnFailureCallback = OnFailureCallback;
            m_OnEscrowBillCallback = OnEscrowBillCallback;
            m_OnBillStackedCallback = OnBillStackedCallback;
            m_OnBillReturnedCallback = OnBillReturnedCallback;
            m_OnBillDispensedCallback = OnBillDispensedCallback;
            m_OnBillDispensingCallback = OnBillDispensingCallback;
            m_OnFloatedCallback = OnFloatedCallback;
            m_OnFloatingCallback = OnFloatingCallback;
            m_OnEmptyingCallback = OnEmptyingCallback;
            m_OnEmptiedCallback = OnEmptiedCallback;
            m_OnSmartEmptyingCallback = OnSmartEmptyingCallback;
            m_OnSmartEmptiedCallback = OnSmartEmptiedCallback;
            m_OnHopperJammedCallback = OnHopperJammedCallback;
            m_OnIncompleteFloatCallback = OnIncompleteFloatCallback;
            m_OnIncompletePayoutCallback = OnIncompletePatoutCallback;
            m_OnNoteHeldInBezelCallback = OnNoteHeldInBezelCallback;
        }
        // return true if device receiving money, false otherwise
        public bool IsReceivingMoney
        {
            get
            {
                // Every state in which a note is inside or moving through the device. Any other
                // state, including Undefined, gives false.
                return (CurrentState == ValidatorState.Stacking ||
                            CurrentState == ValidatorState.Rejecting ||
                                CurrentState == ValidatorState.Accepting ||
                                    CurrentState == ValidatorState.Holding ||
                                        CurrentState == ValidatorState.Escrow ||
                                            CurrentState == ValidatorState.Busy ||
                                                CurrentState == ValidatorState.Returning);
            }
        }

        // return true if device is disabled, false otherwise
        public bool IsDisabled
        {
            get
            {
                // Only the Disabled state counts. Undefined or a failure state is not reported as
                // disabled.
                return (CurrentState == ValidatorState.Disabled);
            }
        }

        #region Validator Protocol Commands
        // Put the bill into validator stacker
        public abstract void StackBill();

        // Put the bill out validator escrow
        public abstract void ReturnBill();

        // Get validator firmware part number
        public abstract string PartNumber { get; }

        // Get validator firmware serial number      
        public abstract string SerialNumber { get; }

        // Get validator asset number
        public abstract byte[] AssetNumber { get; }

        // Get current validator state
        public abstract ValidatorState CurrentState { get; }

        // Return maximum index of bill supported by validator but it can be different from
        // actual number of bill supported
        public abstract int MaxBillIndex { get; }
        #endregion

        // Return the status of the connection
        public abstract bool IsOpen { get; }

        // Return validator type
        public abstract Validators ValidatorType { get; }

        // Port name of the validator connection. Set this property before open it.
        public abstract string PortName { get; set; }
        #region Word-level public functions handling validator communications
        // Open port to communicate with validator
        public abstract void Open();
        
        // Reset the validator. This function is used when the validator is in a jammed state.
        // After the jam has been cleared the validator will attempt to return to the state it
        // was in prior to the jam.
        public abstract void Reset();

        // Disable validator. After this command the validator won’t accept money.
        public abstract void Disable();

        // Enable validator.
        public abstract void Enable(bool bEscrow);

        // Hold the bill in validator escrow as long as possible.  After this command the validator will hold the
        // bill for a maximum of ten seconds. It will not accept the next bill until the host issues a
        // StackBill or ReturnBill command.
        public abstract void HoldBill();
        #endregion

        #region High-level functions that access to the validator bill table
        // Return whether the bill specified is supported by this validator
        // Parameter index specifies the bill index that need to be tested.
        public abstract bool IsBillSupported(int index);

        // Return bill information according to the index
        public abstract BillInfo GetBillInfo(int index);

        // Return bill information
        // Parameter ulDenom specifies denomination that need to get the denomination.
        public abstract BillInfo GetBillInfo(ulong ulDenom, ValidatorCurrency validatorCurrency);

        // Return description of reject code
        // Parameter code specifies reject code.
        public abstract string GetRejectCodeDescr(ValidatorRejectCode code);

        // Return description of failure code
        // Parameter code specifies failure code
        public abstract string GetFailureCodeDescr(ValidatorFailureCode code);

        // Return the index of bill according to bill information
        // Parameter ulDenom specifies denomination of the bill
        public abstract int GetBillIndex(ulong ulDenom, ValidatorCurrency validatorCurrency);

        public abstract ValidatorCurrency GetCurrency(char[] countryCode);
        #endregion

        #region Functions dealing with asynchronous events

        // Poll validator to get validator state and sync it into host.  After Poll was called, validator
        // could be in the state Validatornew, OnInitializing, OnIdle, OnAcceptingBill, OnStackingBill,  OnReturningBill,
        // OnHoldingBill, OnDisable, OnBusy, OnRejectingBill, OnCassetteFull, OnCassettenew, OnBillJammed,
        // OnCheated, and OnPause.

        // In the some of this states like OnAcceptingBill, OnStackingBill, OnHoldingBill, OnRejectingBill,
        // OnBusy, OnCashboxFull, OnCassetteRemoved,  OnBillJammed, OnCheated, OnPause the host passes
        // parameter data to host through the parameter.

        // Parameter validatorState specifies one of states in enum ValidatorState.
        // Parameter data is data returned from set command of the validator.
        public abstract void Poll(ref ValidatorState validatorState, ref byte data);
        /// <summary>
        /// Overloads differ only in the type of the state data returned.
        /// </summary>
        public abstract void Poll(ref ValidatorState validatorState, ref int data);
        public abstract void Poll(ref ValidatorState validatorState, ref object data);
        #endregion

        // Detect all the validator connection in the available ports on PC
        public abstract void Detect();
        // Identify the connected validator type
        public abstract bool Identify();
        // Initialize validator bill table
        public abstract void InitializeBillTable();

        // Get bill information from validator after initialize bill table.
        public abstract void UpdateBillTable();

        // Map bill definition as defined by validator (with its firmware) with the info (denomin, country)
        protected readonly Dictionary<int, BillInfo> m_MapBillTab = null;

        #region Thread implementation
        /// <summary>
        /// Stays null until a derived driver starts polling. Dispose checks both null and IsAlive.
        /// </summary>
        protected Thread m_PollThread;
        protected readonly ManualResetEvent m_ExitEvent;
        #endregion



        #region Events
        public event EventHandler<PowerUpEventArgs> PowerUp;
        public event EventHandler Initializing;
        public event EventHandler Idling;
        public event EventHandler AcceptingBill;
        public event EventHandler StackingBill;
        public event EventHandler ReturningBill;
        public event EventHandler HoldingBill;
        public event EventHandler Disabled;
        public event EventHandler<BusyEventArgs> Busy;
        public event EventHandler<RejectingBillEventArgs> RejectingBill;
        public event EventHandler CassetteFull;
        public event EventHandler CassetteRemoved;
        public event EventHandler<BillJammedEventArgs> BillJammed;
        public event EventHandler Cheated;
        public event EventHandler Pause;
        public event EventHandler<FailureEventArgs> Failure;
        public event EventHandler<EscrowBillEventArgs> EscrowBill;
        public event EventHandler<BillStackedEventArgs> BillStacked;
        public event EventHandler BillReturned;
        public event EventHandler<DispensingBillEventArgs> BillDispensed;
        public event EventHandler<DispensingBillEventArgs> BillDispensing;
        public event EventHandler<DispensingBillEventArgs> Floated;
        public event EventHandler<DispensingBillEventArgs> Floating;
        public event EventHandler Emptying;
        public event EventHandler Emptied;
        public event EventHandler<DispensingBillEventArgs> SmartEmptying;
        public event EventHandler<DispensingBillEventArgs> SmartEmptied;
        public event EventHandler<DispensingBillEventArgs> HopperJammed;
        public event EventHandler<IncompleteEventArgs> IncompleteFloat;
        public event EventHandler<IncompleteEventArgs> IncompletePayout;
        public event EventHandler<NoteHeldInBezelEventArgs> NoteHeldInBezel;
        #endregion

        #region Event Handlers
        /// <summary>
        /// Each On* method copies the event to a local before invoking it, so an unsubscribe on
        /// another thread between the null check and the call cannot cause a null reference.
        /// Handlers run on the caller's thread.
        /// </summary>
        public virtual void OnPowerUp(PowerUpEventArgs e)
        {
            EventHandler<PowerUpEventArgs> handler = PowerUp;
            handler?.Invoke(this, e);
        }

        public virtual void OnInitializing()
        {
            EventHandler handler = Initializing;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnIdling()
        {
            EventHandler handler = Idling;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnAcceptingBill()
        {
            EventHandler handler = AcceptingBill;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnStackingBill()
        {
            EventHandler handler = StackingBill;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnReturningBill()
        {
            EventHandler handler = ReturningBill;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnHoldingBill()
        {
            EventHandler handler = HoldingBill;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnDisabled()
        {
            EventHandler handler = Disabled;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnBusy(BusyEventArgs e)
        {
            EventHandler<BusyEventArgs> handler = Busy;
            handler?.Invoke(this, e);
        }

        public virtual void OnRejectingBill(RejectingBillEventArgs e)
        {
            EventHandler<RejectingBillEventArgs> handler = RejectingBill;
            handler?.Invoke(this, e);
        }

        public virtual void OnCassetteFull()
        {
            EventHandler handler = CassetteFull;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnCassetteRemoved()
        {
            EventHandler handler = CassetteRemoved;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnBillJammed(BillJammedEventArgs e)
        {
            EventHandler<BillJammedEventArgs> handler = BillJammed;
            handler?.Invoke(this, e);
        }

        public virtual void OnCheated()
        {
            EventHandler handler = Cheated;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnPause()
        {
            EventHandler handler = Pause;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnFailure(FailureEventArgs e)
        {
            EventHandler<FailureEventArgs> handler = Failure;
            handler?.Invoke(this, e);
        }

        public virtual void OnEscrowBill(EscrowBillEventArgs e)
        {
            EventHandler<EscrowBillEventArgs> handler = EscrowBill;
            handler?.Invoke(this, e);
        }

        public virtual void OnBillStacked(BillStackedEventArgs e)
        {
            EventHandler<BillStackedEventArgs> handler = BillStacked;
            handler?.Invoke(this, e);
        }

        public virtual void OnBillReturned()
        {
            EventHandler handler = BillReturned;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnBillDispensed(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = BillDispensed;
            handler?.Invoke(this, e);
        }

        public virtual void OnBillDispensing(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = BillDispensing;
            handler?.Invoke(this, e);
        }

        public virtual void OnFloating(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = Floating;
            handler?.Invoke(this, e);
        }

        public virtual void OnFloated(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = Floated;
            handler?.Invoke(this, e);
        }

        public virtual void OnEmptying()
        {
            EventHandler handler = Emptying;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnEmptied()
        {
            EventHandler handler = Emptied;
            handler?.Invoke(this, EventArgs.Empty);
        }

        public virtual void OnSmartEmptying(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = SmartEmptying;
            handler?.Invoke(this, e);
        }

        public virtual void OnSmartEmptied(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = SmartEmptied;
            handler?.Invoke(this, e);
        }

        public virtual void OnHopperJammed(DispensingBillEventArgs e)
        {
            EventHandler<DispensingBillEventArgs> handler = HopperJammed;
            handler?.Invoke(this, e);
        }

        public virtual void OnIncompleteFloat(IncompleteEventArgs e)
        {
            EventHandler<IncompleteEventArgs> handler = IncompleteFloat;
            handler?.Invoke(this, e);
        }

        public virtual void OnIncompletePayout(IncompleteEventArgs e)
        {
            EventHandler<IncompleteEventArgs> handler = IncompletePayout;
            handler?.Invoke(this, e);
        }

        public virtual void OnNoteHeldInBezel(NoteHeldInBezelEventArgs e)
        {
            EventHandler<NoteHeldInBezelEventArgs> handler = NoteHeldInBezel;
            handler?.Invoke(this, e);
        }

        /// <summary>
        /// Targets for m_AsyncOperation.Post. Each one unpacks the state object and raises the
        /// matching event.
        /// </summary>
        protected readonly SendOrPostCallback m_OnPowerUpCallback;
        protected readonly SendOrPostCallback m_OnInitializingCallback;
        protected readonly SendOrPostCallback m_OnIdlingCallback;
        protected readonly SendOrPostCallback m_OnAcceptingBillCallback;
        protected readonly SendOrPostCallback m_OnStackingBillCallback;
        protected readonly SendOrPostCallback m_OnReturningBillCallback;
        protected readonly SendOrPostCallback m_OnHoldingBillCallback;
        protected readonly SendOrPostCallback m_OnDisabledCallback;
        protected readonly SendOrPostCallback m_OnBusyCallback;
        protected readonly SendOrPostCallback m_OnRejectingBillCallback;
        protected readonly SendOrPostCallback m_OnCassetteFullCallback;
        protected readonly SendOrPostCallback m_OnCassetteRemovedCallback;
        protected readonly SendOrPostCallback m_OnBillJammedCallback;
        protected readonly SendOrPostCallback m_OnCheatedCallback;
        protected readonly SendOrPostCallback m_OnPauseCallback;
        protected readonly SendOrPostCallback m_OnFailureCallback;
        protected readonly SendOrPostCallback m_OnEscrowBillCallback;
        protected readonly SendOrPostCallback m_OnBillStackedCallback;
        protected readonly SendOrPostCallback m_OnBillReturnedCallback;
        protected readonly SendOrPostCallback m_OnBillDispensedCallback;
        protected readonly SendOrPostCallback m_OnBillDispensingCallback;
        protected readonly SendOrPostCallback m_OnFloatedCallback;
        protected readonly SendOrPostCallback m_OnFloatingCallback;
        protected readonly SendOrPostCallback m_OnEmptyingCallback;
        protected readonly SendOrPostCallback m_OnEmptiedCallback;
        protected readonly SendOrPostCallback m_OnSmartEmptyingCallback;
        protected readonly SendOrPostCallback m_OnSmartEmptiedCallback;
        protected readonly SendOrPostCallback m_OnHopperJammedCallback;
        protected readonly SendOrPostCallback m_OnIncompleteFloatCallback;
        protected readonly SendOrPostCallback m_OnIncompletePayoutCallback;
        protected readonly SendOrPostCallback m_OnNoteHeldInBezelCallback;

        /// <summary>
        /// Created once in the constructor and never completed here, so it can post for the whole
        /// lifetime of the object.
        /// </summary>
        protected readonly AsyncOperation m_AsyncOperation;

        /// <summary>
        /// The posted state object must be the exact args type. Any other type throws
        /// InvalidCastException on the posting context. A null is passed through to the handlers.
        /// </summary>
        public void OnPowerUpCallback(object arg)
        {
            OnPowerUp((PowerUpEventArgs)arg);
        }
        /// <summary>
        /// Events without data ignore the posted state object.
        /// </summary>
        public void OnInitializingCallback(object arg)
        {
            OnInitializing();
        }
        public void OnIdlingCallback(object arg)
        {
            OnIdling();
        }
        public void OnAcceptingBillCallback(object arg)
        {
            OnAcceptingBill();
        }
        public void OnStackingBillCallback(object arg)
        {
            OnStackingBill();
        }
        public void OnReturningBillCallback(object arg)
        {
            OnReturningBill();
        }
        public void OnHoldingBillCallback(object arg)
        {
            OnHoldingBill();
        }
        public void OnDisabledCallback(object arg)
        {
            OnDisabled();
        }
        public void OnBusyCallback(object arg)
        {
            OnBusy((BusyEventArgs)arg);
        }
        public void OnRejectingBillCallback(object arg)
        {
            OnRejectingBill((RejectingBillEventArgs)arg);
        }
        public void OnCassetteFullCallback(object arg)
        {
            OnCassetteFull();
        }
        public void OnCassetteRemovedCallback(object arg)
        {
            OnCassetteRemoved();
        }
        public void OnBillJammedCallback(object arg)
        {
            OnBillJammed((BillJammedEventArgs)arg);
        }
        public void OnCheatedCallback(object arg)
        {
            OnCheated();
        }
        public void OnPauseCallback(object arg)
        {
            OnPause();
        }
        public void OnFailureCallback(object arg)
        {
            OnFailure((FailureEventArgs)arg);
        }
        public void OnEscrowBillCallback(object arg)
        {
            OnEscrowBill((EscrowBillEventArgs)arg);
        }
        public void OnBillStackedCallback(object arg)
        {
            OnBillStacked((BillStackedEventArgs)arg);
        }
        public void OnBillReturnedCallback(object arg)
        {
            OnBillReturned();
        }
        public void OnBillDispensedCallback(object arg)
        {
            OnBillDispensed((DispensingBillEventArgs)arg);
        }
        public void OnBillDispensingCallback(object arg)
        {
            OnBillDispensing((DispensingBillEventArgs)arg);
        }
        public void OnFloatedCallback(object arg)
        {
            OnFloated((DispensingBillEventArgs)arg);
        }
        public void OnFloatingCallback(object arg)
        {
            OnFloating((DispensingBillEventArgs)arg);
        }
        public void OnEmptyingCallback(object arg)
        {
            OnEmptying();
        }
        public void OnEmptiedCallback(object arg)
        {
            OnEmptied();
        }
        public void OnSmartEmptyingCallback(object arg)
        {
            OnSmartEmptying((DispensingBillEventArgs)arg);
        }
        public void OnSmartEmptiedCallback(object arg)
        {
            OnSmartEmptied((DispensingBillEventArgs)arg);
        }
        public void OnHopperJammedCallback(object arg)
        {
            OnHopperJammed((DispensingBillEventArgs)arg);
        }
        public void OnIncompleteFloatCallback(object arg)
        {
            OnIncompleteFloat((IncompleteEventArgs)arg);
        }
        public void OnIncompletePatoutCallback(object arg)
        {
            OnIncompletePayout((IncompleteEventArgs)arg);
        }
        public void OnNoteHeldInBezelCallback(object arg)
        {
            OnNoteHeldInBezel((NoteHeldInBezelEventArgs)arg);
        }
        #endregion
        #region Functions for disposing resources

        // Close the port and clean all the allocated resources
        public virtual void Close()
        {
            // Close and Dispose do the same work, so closing twice is harmless: the second call
            // returns early once IsOpen is false.
            Dispose();
        }

        public void ClosePort()
        {
            try
            {
                lock (m_ComPort)
                {
                    // Only an open port is disconnected. It is then replaced with a new,
                    // unconfigured SerialPort, so a later Open works on a fresh instance and must
                    // reapply its settings.
                    if (IsOpen)
                    {
                        // disconnect port
                        SerialPortFixer.SafeDisconnect(m_ComPort);

                        // close port
                        m_ComPort = new SerialPort();
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure comes out as a ValidatorException with STATUS_ERROR. Only the
                // message text survives; the original exception type and stack are lost.
                throw new ValidatorException(ValidatorStatusCode.STATUS_ERROR, exc.Message);
            }
        }

        /// <summary>
        /// Performs default operations.
        /// </summary>
        public virtual void Dispose()
        {
            // Close device only if validator has been opened.
            if (!IsOpen) return;
            // Shutdown polling thread.
            if (m_PollThread != null)
            {
                if (m_PollThread.IsAlive)
                {
                    // Order matters. The exit signal must be set before Join, or the poll loop
                    // never ends and Join blocks forever. The Reset afterwards lets a later poll
                    // thread run instead of exiting at once. Join has no timeout.
                    m_ExitEvent.Set();
                    m_PollThread.Join();
                    m_ExitEvent.Reset();
                }
            }

            // Release resources.
            ClosePort();
            // The port is released to the shared manager only after it is closed, so no other user
            // receives a port that is still open.
            SerialPortManager.ReleasePort(PortName);
            // Clear bill table and all 
            m_MapBillTab.Clear();
            // Restores the constructor's state so the same instance can be opened again.
            _mValidatorCurState = ValidatorState.Undefined;
            m_CmdBuf = new byte[m_MaxBufLen];
            m_RspBuf = new byte[m_MaxBufLen];
            m_PartNum = new byte[16];
            m_SerialNum = new byte[14];
            m_AssetNum = new byte[7];
        }
        
        #endregion



        //------------------------------------------------------------------------
        // NV200 specific methods - see V3 Protocol Manual                       |
        //------------------------------------------------------------------------


        #region NV200 Specific Methods

        public virtual string GetDatasetVersion()
        {
            // An empty string means this device has no dataset version.
            return String.Empty;
        }

        /// <summary>
        /// Enables the host to allow NV9 Upgrade to payout notes (POS mode vs retail mode).
        /// </summary>
        public virtual bool EnablePayout()
        {
            // False means the device does not support payout. Drivers that do override this.
            return false;
        }

        /// <summary>
        /// Disables the host to allow NV9 Upgrade to payout notes (POS mode vs retail mode).
        /// </summary>
        public virtual bool DisablePayout()
        {
            return false;
        }
        /// <summary>
        /// Enables support for the LCD LED display.
        /// </summary>
        public virtual void DisplayOn()
        { }

        /// <summary>
        /// Disables support for the LCD LED display.
        /// </summary>
        public virtual void DisplayOff()
        { }

        /// <summary>
        /// Configure the bezel LEDs to the specified colour. If 'set' is true, this setting will be retained for all power cycles.
        /// </summary>
        public virtual void ConfigureBezel(byte red, byte green, byte blue, bool set = false)
        { }

        /// <summary>
        /// Gets the number of notes of a specific denom in the system.
        /// </summary>
        /// <param name="denom">The note denom in cents i.e. $1 = 100, $1/2 = 50</param>
        /// <param name="currency">3 digit ISO currency code</param>
        public virtual int GetNoteAmount(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            //Added locally to maintain compatibility with NV11
            return -1; //Command invalid (NV:14-0B-01-0E-00)
        }

        /// <summary>
        /// Sets the routing of a note to the stacker or the recycling stores.
        /// </summary>
        /// <param name="denom">The note denom in cents i.e. $1 = 100, $1/2 = 50</param>
        /// <param name="set">Whether we want this note to route into recycle</param>
        /// <param name="currency">3 digit ISO currency code</param>
        public virtual void SetRouting(int denom, bool set, ValidatorCurrency currency = ValidatorCurrency.UAH) { }

        /// <summary>
        /// False means notes are never routed to recycling on this device.
        /// </summary>
        public virtual bool GetRouting(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            return false;
        }

        /// <summary>
        /// Pay out down to a certain sum in the device (amount payable) - routes to stacker.
        /// </summary>
        /// <param name="sum">The remaining amount.</param>
        /// <param name="currency">3 digit ISO currency code</param>
        /// <param name="errorCode">Result error code.</param>
        /// <param name="isRealPay">Perform operation in real or test mode only.</param>
        public virtual bool PayoutAmount(int sum, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            // Stubs set errorCode to NoError but return false. Callers must test the return value,
            // not only errorCode, to detect that no payout happened.
            errorCode = PayoutAmountErrorCode.NoError;
            //Added locally to maintain compatibility with NV11
            return false;
        }

        /// <summary>
        /// Attempts to payout a specific amount using a specific denomination. Routes to stacker.
        /// </summary>
        /// <param name="denominations"></param>
        /// <param name="errorCode">Result error code.</param>
        /// <param name="isRealPay">Perform operation in real or test mode only.</param>
        /// <param name="currency">3 digit ISO currency code.</param>
        /// <returns></returns>
        public virtual bool PayoutByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            errorCode = PayoutAmountErrorCode.NoError;
            //Added locally to maintain compatibility with NV11
            return false;
        }

        /// <summary>
        /// Pay the float amount out of the device (maintained amount) - routes to cashbox.
        /// </summary>
        /// <param name="sum">The remaining amount.</param>
        /// <param name="minPayout">Floating amount.</param>
        /// <param name="currency">3 digit ISO currency code</param>
        /// <param name="errorCode">Result error code.</param>
        /// <param name="isRealPay">Perform operation in real or test mode only.</param>
        public virtual bool FloatAmount(int sum, int minPayout, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            errorCode = PayoutAmountErrorCode.NoError;
            //Added locally to maintain compatibility with NV11
            return false;
        }

        /// <summary>
        /// Attempts to float using a specific denomination. Notes are sent to cashbox.
        /// </summary>
        /// <param name="denominations"></param>
        /// <param name="errorCode">Result error code.</param>
        /// <param name="isRealPay">Perform operation in real or test mode only.</param>
        /// <param name="currency">3 digit ISO currency code</param>
        /// <returns></returns>
        public virtual bool FloatByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH)
        {
            errorCode = PayoutAmountErrorCode.NoError;
            //Added locally to maintain compatibility with NV11
            return false;
        }

        /// <summary>
        /// Provides the information required to payout by denomination using the floating algorithm rather than the payout algorithm.
        /// </summary>
        public virtual Dictionary<int, int> GetAllLevelsNote()
        {
            // Returns an empty dictionary rather than null, so callers can enumerate it without a
            // check.
            return new Dictionary<int, int>();
        }

        /// <summary>
        /// Empty all the notes in the system to the cashbox.
        /// </summary>
        public virtual bool EmptyAll() { return false; }

        /// <summary>
        /// Run smart empty. Moves the notes from the payout store to the cashbox.
        /// </summary>
        public virtual bool SmartEmpty() { return false; }

        /// <summary>
        /// Stops any payout/float in progress.
        /// </summary>
        public virtual bool HaltPayout() { return false; }

        /// <summary>
        /// Store notes in cashbox by denomination.
        /// </summary>
        public virtual List<BillsInfo> CashboxPayoutOperationData() { return new List<BillsInfo>(); }

        #endregion
    }
}
