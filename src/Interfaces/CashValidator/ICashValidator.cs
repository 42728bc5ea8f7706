using System;
using System.Collections.Generic;
using NVValidatorTest.Objects;
using NVValidatorTest.Validator.Enums;
using NVValidatorTest.Validator.Events;


namespace Interfaces.CashValidator
{
    /// <summary>
    /// Interface providing a minimum set of functions to control the bill validator.
    /// Contains events and calback methods, properties with some information and methods for validator work.
    /// </summary>
    public interface ICashValidator : IBaseCashValidator
    {
        /// <summary>
        /// Event signifying that the validator has powered up.
        /// </summary>
        event EventHandler<PowerUpEventArgs> PowerUp;

        /// <summary>
        /// Event signifying that the validator is initializing.
        /// </summary>
        event EventHandler Initializing;

        /// <summary>
        /// Event signifying that the validator is idling.
        /// </summary>
        event EventHandler Idling;

        /// <summary>
        /// Event signifying that the validator is accepting a bill.
        /// </summary>
        event EventHandler AcceptingBill;

        /// <summary>
        /// Event signifying that the validator is stacking a bill.
        /// </summary>
        event EventHandler StackingBill;

        /// <summary>
        /// Event signifying that the validator is returning a bill.
        /// </summary>
        event EventHandler ReturningBill;

        /// <summary>
        /// Event signifying that the validator is holding a bill.
        /// </summary>
        event EventHandler HoldingBill;

        /// <summary>
        /// Event signifying that the validator is disabled.
        /// </summary>
        event EventHandler Disabled;

        /// <summary>
        /// Event signifying that the validator is busy.
        /// </summary>
        event EventHandler<BusyEventArgs> Busy;

        /// <summary>
        /// Event signifying that the validator has rejected a bill as the last operation.
        /// </summary>
        event EventHandler<RejectingBillEventArgs> RejectingBill;

        /// <summary>
        /// Event signifying that validator cashbox is full.
        /// </summary>
        event EventHandler CassetteFull;

        /// <summary>
        /// Event signifying that validator cashbox is removed from the validator.
        /// </summary>
        event EventHandler CassetteRemoved;

        /// <summary>
        /// Event signifying that validator cashbox is jammed.
        /// </summary>
        event EventHandler<BillJammedEventArgs> BillJammed;

        /// <summary>
        /// Event signifying that someone was trying to cheat the validator by trying to perform some odd actions.
        /// Quite useful to output in log actions, if someone is passing you a bill, passing a bill through
        /// a validator and then trying to pass this bill again to you
        /// </summary>
        event EventHandler Cheated;

        /// <summary>
        /// Event signifying that somebody has removed the cashbox
        /// </summary>
        event EventHandler Pause;

        /// <summary>
        /// Event signifying that the validator has inside failure
        /// </summary>
        event EventHandler<FailureEventArgs> Failure;

        /// <summary>
        /// Event signifying that the validator has received a bill and bill is in escrow.
        /// </summary>
        event EventHandler<EscrowBillEventArgs> EscrowBill;

        /// <summary>
        /// Event signifying that the validator has stacked a bill.
        /// </summary>
        event EventHandler<BillStackedEventArgs> BillStacked;

        /// <summary>
        /// Event signifying that the validator has returned a bill.
        /// </summary>
        event EventHandler BillReturned;

        /// <summary>
        /// BillDispensed, BillDispensing, Floated, Floating, SmartEmptying and SmartEmptied all use
        /// DispensingBillEventArgs, so one typed handler method can subscribe to any of them.
        /// </summary>
        event EventHandler<DispensingBillEventArgs> BillDispensed;

        /// <summary>
        /// Matches ValidatorState.Dispensing (0x83). BillDispensed matches ValidatorState.Dispensed
        /// (0x84).
        /// </summary>
        event EventHandler<DispensingBillEventArgs> BillDispensing;

        /// <summary>
        /// Matches ValidatorState.Floated (0x90). Floating matches 0x8f and IncompleteFloat matches
        /// 0x91.
        /// </summary>
        event EventHandler<DispensingBillEventArgs> Floated;

        /// <summary>
        /// Floating and Floated carry the same argument type, so a handler reads the same fields
        /// while floating is under way and once it has finished.
        /// </summary>
        event EventHandler<DispensingBillEventArgs> Floating;

        /// <summary>
        /// Emptying and Emptied are plain EventHandler events, unlike SmartEmptying and
        /// SmartEmptied, so their handlers get no typed dispensing data.
        /// </summary>
        event EventHandler Emptying;

        event EventHandler Emptied;

        /// <summary>
        /// Matches ValidatorState.SmartEmptying (0x8b). SmartEmptied matches 0x8c.
        /// </summary>
        event EventHandler<DispensingBillEventArgs> SmartEmptying;

        event EventHandler<DispensingBillEventArgs> SmartEmptied;
        
        /// <summary>
        /// IncompleteFloat and IncompletePayout share IncompleteEventArgs. The matching states are
        /// ValidatorState.IncompleteFloat (0x91) and IncompletePayout (0x88).
        /// </summary>
        event EventHandler<IncompleteEventArgs> IncompleteFloat;

        event EventHandler<IncompleteEventArgs> IncompletePayout;

        /// <summary>
        /// According to the ValidatorState.Accepting comment, acceptance in SMART Payout waits for
        /// this event rather than NoteStored or Returned. ValidatorState.NoteHeldInBezel is 0x92.
        /// </summary>
        event EventHandler<NoteHeldInBezelEventArgs> NoteHeldInBezel;
        
        /// <summary>
        /// Device Part Number.
        /// </summary>
        string PartNumber { get; }

        /// <summary>
        /// Device Serial Number.
        /// </summary>
        string SerialNumber { get; }

        /// <summary>
        /// Device Asset Number.
        /// </summary>
        byte[] AssetNumber { get; }
        
        /// <summary>
        /// Validator Current State.
        /// </summary>
        ValidatorState CurrentState { get; }

        /// <summary>
        /// Max bill index.
        /// </summary>
        int MaxBillIndex { get; }

        /// <summary>
        /// Callers get no setter. Open() and Close() are the members that connect to and disconnect
        /// from the driver.
        /// </summary>
        bool IsOpen { get; }

        /// <summary>
        /// Validator Type.
        /// </summary>
        Validators ValidatorType { get; }

        /// <summary>
        /// Port name.
        /// E.x. "COM2".
        /// </summary>
        string PortName { get; set; }

        /// <summary>
        ///  Signalize about PowerUp of Validator.
        /// </summary>
        /// <param name="e"></param>
        void OnPowerUp(PowerUpEventArgs e);

        /// <summary>
        /// Signalize about Initializing of Validator.
        /// </summary>
        void OnInitializing();

        /// <summary>
        /// Signalize about waiting of bill.
        /// </summary>
        void OnIdling();

        /// <summary>
        ///  Signalize about Accepting of bill.
        /// </summary>
        void OnAcceptingBill();

        /// <summary>
        /// Signalize about Stacking of bill.
        /// </summary>
        void OnStackingBill();

        /// <summary>
        /// Signalize about Returning of bill.
        /// </summary>
        void OnReturningBill();

        /// <summary>
        /// Signalize about Holding of bill.
        /// </summary>
        void OnHoldingBill();

        /// <summary>
        /// Signalize about Disabling of Validator.
        /// </summary>
        void OnDisabled();

        /// <summary>
        /// Signalize about busying of Validator.
        /// </summary>
        /// <param name="e"></param>
        void OnBusy(BusyEventArgs e);

        /// <summary>
        /// Signalize about Rejecting of bill.
        /// </summary>
        /// <param name="e"></param>
        void OnRejectingBill(RejectingBillEventArgs e);

        /// <summary>
        /// Signalize about fulness of cassette.
        /// </summary>
        void OnCassetteFull();

        /// <summary>
        /// Signalize about Removing of cassette.
        /// </summary>
        void OnCassetteRemoved();

        /// <summary>
        /// Signalize about jamming of bill in cassette.
        /// </summary>
        /// <param name="e"></param>
        void OnBillJammed(BillJammedEventArgs e);

        /// <summary>
        /// Signalize about cheating of Validator.
        /// </summary>
        void OnCheated();

        /// <summary>
        /// Signalize about Pausing.
        /// </summary>
        void OnPause();

        /// <summary>
        /// Signalize about broking of Validator.
        /// </summary>
        /// <param name="e"></param>
        void OnFailure(FailureEventArgs e);

        /// <summary>
        /// Signalize about trying to escrow bill.
        /// </summary>
        /// <param name="e"></param>
        void OnEscrowBill(EscrowBillEventArgs e);

        /// <summary>
        /// Signalize about Stacking of bill.
        /// </summary>
        /// <param name="e"></param>
        void OnBillStacked(BillStackedEventArgs e);

        /// <summary>
        /// Signalize about Returning of bill.
        /// </summary>
        void OnBillReturned();

        /// <summary>
        /// Each callback takes one object and returns void, which is the shape of WaitCallback and
        /// TimerCallback. They can therefore be passed as method groups to
        /// ThreadPool.QueueUserWorkItem or to a System.Threading.Timer. Any typed data has to be
        /// cast from object.
        /// </summary>
        void OnPowerUpCallback(object arg);
        void OnInitializingCallback(object arg);
        void OnIdlingCallback(object arg);
        void OnAcceptingBillCallback(object arg);
        void OnStackingBillCallback(object arg);
        void OnReturningBillCallback(object arg);
        void OnHoldingBillCallback(object arg);
        void OnDisabledCallback(object arg);
        /// <summary>
        /// Busy, RejectingBill, BillJammed, Failure, EscrowBill, BillStacked and PowerUp have typed
        /// event arguments, but their callbacks take object. A cast to the wrong type fails only at
        /// run time, with InvalidCastException.
        /// </summary>
        void OnBusyCallback(object arg);
        void OnRejectingBillCallback(object arg);
        void OnCassetteFullCallback(object arg);
        void OnCassetteRemovedCallback(object arg);
        void OnBillJammedCallback(object arg);
        void OnCheatedCallback(object arg);
        void OnPauseCallback(object arg);
        void OnFailureCallback(object arg);
        void OnEscrowBillCallback(object arg);
        void OnBillStackedCallback(object arg);
        void OnBillReturnedCallback(object arg);
        /// <summary>
        /// The events with matching names, BillDispensed, Floating and Floated, all use
        /// DispensingBillEventArgs.
        /// </summary>
        void OnBillDispensedCallback(object arg);
        void OnFloatingCallback(object arg);
        void OnFloatedCallback(object arg);
        /// <summary>
        /// ValidatorState.HopperJammed is 0x85.
        /// </summary>
        void OnHopperJammedCallback(object arg);
        void OnIncompleteFloatCallback(object arg);
        void OnIncompletePatoutCallback(object arg);
        /// <summary>
        /// The NoteHeldInBezel event uses NoteHeldInBezelEventArgs.
        /// </summary>
        void OnNoteHeldInBezelCallback(object arg);



        /// <summary>
        /// Open the connection to the Validator Driver.
        /// Is called only if Driver can be init (return OK or RESYNC)
        /// </summary>
        void Open();

        /// <summary>
        /// Close the connection to the Validator Driver.
        /// </summary>
        void Close();

        /// <summary>
        /// Takes no arguments and returns nothing, so its outcome shows through CurrentState, later
        /// events or an exception.
        /// </summary>
        void Reset();

        /// <summary>
        /// Command Validator to prevent accepting any bills.
        /// </summary>
        void Disable();

        /// <summary>
        /// Command Validator to enable accepting bills.
        /// </summary>
        void Enable(bool bEscrow);

        /// <summary>
        /// Command Validator to prevent accepting any bills and throw it into cashbox.
        /// </summary>
        void HoldBill();

        /// <summary>
        /// This function captures the values associated with a supported bill index.
        /// </summary>
        /// <param name="index">Bill code for supported bills.</param>
        /// <returns>True if index is supported and False if it isn't</returns>
        bool IsBillSupported(int index);

        /// <summary>
        /// This function captures the values associated with a supported bill index.
        /// </summary>
        /// <param name="index">Bill code for which to retrieve the bill values.</param>
        /// <returns>An instance of BillInfo structure containing denomination, currency code and scaling factor.</returns>
        BillInfo GetBillInfo(int index);

        /// <summary>
        /// Looks a note up by value rather than by index. GetBillIndex takes the same pair and
        /// returns -1 for an unsupported note. The denomination is unsigned, while GetNoteAmount,
        /// SetRouting and GetRouting take int, so callers convert: for example, 100 becomes 100UL.
        /// </summary>
        BillInfo GetBillInfo(ulong ulDenom, ValidatorCurrency validatorCurrency);

        /// <summary>
        /// This function translates a reject code, which has been polled from the bill reject variable,
        /// and translates it into its equivalent readable string.
        /// </summary>
        /// <param name="code">The reject code, which needs to be translated.</param>
        /// <returns>Text description of the reject code.</returns>
        string GetRejectCodeDescr(ValidatorRejectCode code);

        /// <summary>
        /// This function translates a failure code, which has been polled from the failure code variable,
        /// and translates it into its equivalent readable string.
        /// </summary>
        /// <param name="code">The failure code, which needs to be translated.</param>
        /// <returns>Text description of the failure code.</returns>
        string GetFailureCodeDescr(ValidatorFailureCode code);

        /// <summary>
        /// This function captures the index associated with a supported bill value.
        /// </summary>
        /// <param name="ulDenom">Bill denomination</param>
        /// <param name="validatorCurrency">Type of currency</param>
        /// <returns>Returns the index associated with the bill value requested or -1 if the bill is not supported.</returns>
        int GetBillIndex(ulong ulDenom, ValidatorCurrency validatorCurrency);

        /// <summary>
        /// This function captures the validator currency code associated with a country code.
        /// </summary>
        /// <param name="countryCode">Bill country code </param>
        /// <returns>Currency code</returns>
        ValidatorCurrency GetCurrency(char[] countryCode); 

        /// <summary>
        /// This function is responsible for polling the unit.  It will retrieve the new status of the unit if 
        /// there has been a state change, and will retrieve and handle received events, if any have occurred.
        /// </summary>
        /// <param name="validatorState">The current state of the bill acceptor</param>
        /// <param name="data">Provides additional information beyond just the state. This parameter can specify the number of bytes of
        /// the escrow buffer to accept, a bill index of a changed staus variable, or display information.  Depending on the 
        /// state passed in, this value can be essential or it can be ignored.</param>
        void Poll(ref ValidatorState validatorState, ref int data);

        /// <summary>
        /// This function attempts to open the validator, invoking the underlying driver and setting the port to the required settings.
        /// </summary>
        void Detect();

        /// <summary>
        /// This function tries to identify a validator by comparing the key parameters returned by the validator on
        /// an IDENTI DATA command with those parameters identifying other validators.
        /// If the identification was successful, it sets the appropriate internal flags with new identifiers of this validator.
        /// Otherwise it changes internal validator status to failed.
        /// </summary>
        bool Identify();

        /// <summary>
        /// This function initializes the bill table in the NV ram, as well as the n4Denom and a tnCoinOrNote
        /// arrays after determing the record of bill table currently in use.
        /// </summary>
        void InitializeBillTable();

        /// <summary>
        /// This function updates the bill table in the NV ram, as well as the n4Denom and a tnCoinOrNote
        /// arrays after determing the record of bill table currently in use.
        /// </summary>
        void UpdateBillTable();

        /// <summary>
        /// This function returns a string with the dataset version and check counters, if enabled, formatted in HTML.
        /// </summary>
        /// <returns>Returns the HTML string with validator dataset version and the following checksum counters, if enabled.</returns>
        /// Sample:
        /// "AH0360-4S13-LV16 NV.11.25"
        string GetDatasetVersion();

        /// <summary>
        /// This function tries to enable the undelying Simple Payout Unit device.
        /// </summary>
        /// <returns>
        ///  Returns false if the operation has failed.
        /// </returns>
        bool EnablePayout();
        
        /// <summary>
        /// This function tries to disable the undelying Simple Payout Unit device.
        /// </summary>
        /// <returns>
        /// Returns false if the operation has failed.
        /// </returns>
        bool DisablePayout();

        /// <summary>
        ///  This function turns on display of the NV-series and multidirectional models.
        /// </summary>
        void DisplayOn();
        
        /// <summary>
        ///  This function turns off display of the NV-series and multidirectional models.
        /// </summary>
        void DisplayOff();

        /// <summary>
        /// This function is to be used only for NV-series validators. It enables to set values of R,G,B parameters in bezel of this device.
        /// </summary>
        /// <param name="red">The first parameter R corresponds to a health state.It can have a value from 0 to 255, inclusively.For example, the first parameter R = 15 (F hexadecimal)  means lamp illuminates continuously; a second parameter R = 130 (82 hexadecimal)  means flashing with 100ms pulse / 100ms delay.</param>
        /// <param name="green">The second parameter G corresponds to an idling state.For example, the second parameter G = 15 (F) means continuous illumination of the bezel. "G" and "R" can be valid at same time if theirs values doesn't collide at one bit.</param>
        /// <param name="blue">The third parameter B corresponds to an error state, for example the third parameter B = 125 (7Fh) means it flashes as follows : 20 times / second while a note is in insertion, and 10 times / second in other cases.</param>
        /// <param name="set">Defines current or default bezel color table.</param>
        void ConfigureBezel(byte red, byte green, byte blue, bool set = false);

        /// <summary>
        /// This function is to be used only for NV-series validators.
        /// It enables to quantity of banknotes in the pay-out boxes of the NV11 validator. This quantity might be reset using the application SSPTerminal.
        /// </summary>
        /// <param name="denom">The denomination of the banknote (for example 1,2,5,10 etc. for UAH)</param>
        /// <param name="currency">The international currency</param>
        /// <returns>Quantity of banknotes of the corresponding series in the pay-out box.</returns>
        int GetNoteAmount(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH);
        
        /// <summary>
        /// This command allows to set-up the mode of the bill-changing (in NV-device only) for a bill of a chosen denomination.
        /// </summary>
        /// <param name="denom">The denomination of the banknote (for example 1,2,5,10 etc. for UAH)</param>
        /// <param name="set">True/false value of bill-changing mode. If false, the bill whenbeing inserted, is transferred into the cashbox even if the dispenser contains enough banknotes.If it is indicated false for all the denominations, validator will operate just as a cashbox only.</param>
        /// <param name="currency">The International currency</param>
        void SetRouting(int denom, bool set, ValidatorCurrency currency = ValidatorCurrency.UAH);

        /// <summary>
        /// This command allows to set-up the mode of the bill-changing (in NV-device only) for a bill of a chosen denomination.
        /// </summary>
        /// <param name="denom">The denomination of the banknote (for example 1,2,5,10 etc. for UAH)</param>
        /// <param name="currency">The International currency</param>
        /// <returns>True/false value of bill-changing mode. If false, the bill whenbeing inserted, is transferred into the cashbox even if the dispenser contains enough banknotes.If it is indicated false for all the denominations, validator will operate just as a cashbox only.</returns>
        bool GetRouting(int denom, ValidatorCurrency currency = ValidatorCurrency.UAH);
        
        /// <summary>
        /// This function pays out 'sum' amount of money in corresponding currency, denomination list if possible.
        /// </summary>
        /// <param name="sum">amount to pay</param>
        /// <param name="errorCode">out parameter - error code (null if no errors)</param>
        /// <param name="isRealPay">Is real payout (vs. test payout)</param>
        /// <param name="currency">Currency</param>
        /// <returns>Whether value can be payed out</returns>
        bool PayoutAmount(int sum, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH);
       
        /// <summary>
        /// This function pays out banknotes with the determined amount.
        /// </summary>
        /// <param name="denominations">The dictionary denomination-amount.</param>
        /// <param name="errorCode">out parameter - error code (null if no errors).</param>
        /// <param name="isRealPay">If true, then real definite amount will be paid out.</param>
        /// <param name="currency">Type of currency</param>
        /// <returns></returns>
        bool PayoutByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH);

        /// <summary>
        ///  This function refills the banknote boxes of the validator which are empty or whose level is less than minimum till the level minPayout.
        /// </summary>
        /// <param name="sum">amount to pay</param>
        /// <param name="minPayout">minPayout The minimum quantity of banknotes of each note value which should be</param>
        /// <param name="errorCode">out parameter - error code (null if no errors)</param>
        /// <param name="isRealPay">Is real payout (vs. test payout)</param>
        /// <param name="currency">Currency</param>
        /// <returns>True if operation ended with success.</returns>
        bool FloatAmount(int sum, int minPayout, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH);

        /// <summary>
        /// This function refills the banknote boxes of the validator with banknotes with the defined amount.
        /// </summary>
        /// <param name="denominations">The dictionary denomination-amount.</param>
        /// <param name="errorCode">Out parameter - error code (null if no errors).</param>
        /// <param name="isRealPay">If true, then real definite amount will be refilled.</param>
        /// <param name="currency">Type of currency</param>
        /// <returns>True if operation ended with success.</returns>
        bool FloatByDenomination(Dictionary<int, int> denominations, out PayoutAmountErrorCode errorCode, bool isRealPay = false, ValidatorCurrency currency = ValidatorCurrency.UAH);

        /// <summary>
        /// Dictionary denomination-currency.
        /// </summary>
        /// <returns>Returns dictionary denomination-currency</returns>
        Dictionary<int, int> GetAllLevelsNote();
        
        /// <summary>
        /// Dispense all banknotes from the recycler cashboxes.
        /// </summary>
        /// <returns>True if operation ended with success.</returns>
        bool EmptyAll();
        
        /// <summary>
        /// Dispense all banknotes from the recycler cashboxes.
        /// Smart Empty dispenses all current escrow notes ...
        /// ... as well as any value in the payout ...
        /// ... register to the cashbox ...
        /// ... and resets the payout values to 0.
        /// </summary>
        /// <returns>True if operation ended with success.</returns>
        bool SmartEmpty();
        
        /// <summary>
        /// Interrupt uploading bank notes.
        /// </summary>
        /// <returns></returns>
        bool HaltPayout();
        
        /// <summary>
        /// Gets the value payed out at the moment.
        /// </summary>
        /// <returns>Value payed out at the moment.</returns>
        List<BillsInfo> CashboxPayoutOperationData();
    }
}
