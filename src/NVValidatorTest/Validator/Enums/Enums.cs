namespace NVValidatorTest.Validator.Enums
{
    /// <summary>
    /// Тип купюры
    /// </summary>
    public enum BillType : int
    {
        /// <summary>
        /// Бумажная
        /// </summary>
        Paper,

        /// <summary>
        /// Монетка
        /// </summary>
        Coin
    };

    /// <summary>
    /// Причина отказа в принятии купюры
    /// </summary>
    public enum ValidatorRejectCode : int
    {
        /// <summary>
        /// Codes are not contiguous: 0x00–0x1A, 0x60–0x6D without 0x6B, 0x71–0x7E and 0x92–0x96.
        /// Casting a code outside these ranges gives an unnamed value for which Enum.IsDefined
        /// returns false.
        /// </summary>
        NoteAccepted = 0x00,
        NoteLengthIncorrect = 0x01,
        InvalidNote = 0x02,
        InvalidNote1 = 0x03,                    //// (незначительно)толщина больше, агнитный канал см.
        InvalidNote2 = 0x04,
        InvalidNote3 = 0x05,                    //// недолёт купюры
        ChannelInhibited = 0x06,				//// текущий номинал запрещен
        SecondNoteInsertedDuringRead = 0x07,
        HostRejectedNote = 0x08,
        InvalidNote4 = 0x09,
        InvalidNoteRead0 = 0x0a,
        NoteTooLong = 0x0b,						//// фальшивая <======== купюру тянули при распознавании
        ValidatorDisabled = 0x0c,
        MechanismSlowOrStalled = 0x0d,			//// джем, купюру зажало
        StrimAttempt = 0x0e,					//// попытка загнать фальшивку
        FraudChannelReject = 0x0f,
        NoNotesInserted = 0x10,					//// timeout
        InvalidNoteRead = 0x11,					//// (проблемная купюра)головка не выравнена относителя края купюры
        TwistedNoteDetected = 0x12,
        EscrowTimeOut = 0x13,
        BarCodeScanFail = 0x14,
        InvalidNoteRead1 = 0x15,
        InvalidNoteRead2 = 0x16,
        InvalidNoteRead3 = 0x17,
        InvalidNoteRead4 = 0x18,
        IncorrectNoteWidth = 0x19,
        NoteTooShort = 0x1a,
        InsertionError = 0x71,
        MagneticPatternError = 0x72,
        SensorDetectedSomething = 0x73,
        DataAmplitudeError = 0x74,
        FeedError = 0x75,
        DenominationAssessingError = 0x76,
        PhotoPatternError = 0x77,
        PhotoLevelError = 0x78,
        BillWasDisabled = 0x79,
        Reserved = 0x7a,
        OperationError = 0x7b,
        ABillWasDetectedAtTheWrongTime = 0x7c,
        LengthError = 0x7d,
        ColorPatternError = 0x7e,
        /// <summary>
        /// Declared after 0x7E but valued 0x60. Declaration order does not matter here, and
        /// Enum.GetValues returns members sorted by value.
        /// </summary>
        Insertion = 0x60,
        Magnetic = 0x61,                        //// see MagneticPatternError(0x72)
        Remained = 0x62,
        Multiplying = 0x63,
        Conveying = 0x64,
        Identification = 0x65,
        Verification = 0x66,
        Optic = 0x67,
        Inhibit = 0x68,
        Capacity = 0x69,
        Operation = 0x6a,
        Length = 0x6c,
        Uv = 0x6d,
        Barcode = 0x92,
        BarcodeData = 0x93,
        BarcodeStart = 0x94,
        BarcodeStop = 0x95,
        /// <summary>
        /// Max is 0x96, one above BarcodeStop and above every other reject code.
        /// </summary>
        Max = 0x96,
    };

    /// <summary>
    /// Код ошибки
    /// </summary>
    public enum ValidatorFailureCode
    {
        /// <summary>
        /// Values mix notations: StackMotor 80 is decimal (0x50), while the Jcm codes start at
        /// 0xA2.
        /// </summary>
        Undefined = 0,
        PayoutFlapSensor = 0x01,                    //// Выходной канал закрыт во время обработки команды Payout
        ExitSensor = 0x02,                          //// Выходной канал закрыт во время проверки или транспортировки
        Coil1Sensor = 0x03,
        Coil2Sensor = 0x04,
        StackMotor = 80,
        TranspMotorSpeed = 81,
        TranspMotor = 82,
        AlignMotor = 83,
        CassetteStatus = 84,
        OpticSensor = 85,
        MagneticSensor = 86,
        CapacitanceSensor = 95,
        // Ошибки, специфические для JCM
        JcmStackMotor = 0xA2,                       //// Двигатель укладчика неисправен
        JcmTranspMotorSpeed = 0xA5,                 //// Двигатель транспортера неисправен (слишком медленно функционирует)
        JcmTranspMotor = 0xA6,                      //// Двигатель транспортера неисправен
        JcmCashbox = 0xAB,                          //// Контейнер для удерживания заполнен
        JcmValidatorRemoved = 0xAF,                 //// Валидатор удален от денежного тракта
        JcmBootRom = 0xB0,                          //// Встроенное ПО (ПО) контрольные проверки не пройдены
        JcmExternalRom = 0xB1,
        JcmRom = 0xB2,
        JcmExternalRomWriting = 0xB3,
        /// <summary>
        /// Declared after the Jcm codes but fixed at 0x05. Without explicit values these members
        /// would have continued from 0xB4.
        /// </summary>
        UnitNotInitialised = 0x05,
        ChecksumError = 0x06,
        RecalibrationByCommandRequired = 0x07,
        MotorOptoSlot1Error = 0x08,
        MotorOptoSlot2Error = 0x09,
        ExitSensorError2 = 0x0d,  
        /// <summary>
        /// Max has no explicit value, so it takes 0x0E, one more than ExitSensorError2 (0x0d).
        /// </summary>
        Max,
    };

    /// <summary>
    /// UNK is 0, so default(ValidatorCurrency) and unset fields read as UNK. MAX is 5, one past
    /// EUR. ICashValidator defaults its currency parameters to UAH.
    /// </summary>
    public enum ValidatorCurrency
    {
        UNK = 0,
        UAH = 1,
        RUR = 2,
        USD = 3,
        EUR = 4,
        MAX = 5,
    };

    /// <summary>
    /// Status of payment.
    /// </summary>
    public enum PayoutAmountErrorCode
    {
        /// <summary>
        /// Payout without error.
        /// </summary>
        NoError = 0,

        /// <summary>
        /// There's not enough money of specified value in device.
        /// </summary>
        NotEnoughValueInDevice = 1,

        /// <summary>
        /// Cannot pay turned in amount with existing denominations hopper state.
        /// </summary>
        CannotPayExactAmount = 2,

        /// <summary>
        /// Validator is busy.
        /// </summary>
        DeviceBusy = 3,

        /// <summary>
        /// Validator is disabled.
        /// </summary>
        DeviceDisabled = 4
    }

    /// <summary>
    /// Состояние валидатора.
    /// </summary>
    public enum ValidatorState : int
    {
        /// <summary>
        /// States are grouped by value: 0x10–0x1C are device states with 0x16 unused, 0x41–0x47 are
        /// cassette and fault states, and 0x80–0x92 are note and payout states.
        /// </summary>
        Undefined = 0x00,
        PowerUp = 0x10,               //// Initial state at power-up.
        PowerUpWithBillInValidator = 0x11, //// Power-up when a bill is detected in the validator’s escrow.
        PowerUpWithBillInStacker = 0x12, //// The validator has been power cycled with a bill in the cashbox. Return bills to float to flush the cashbox if desired.
        Initialize = 0x13,
        Idling = 0x14, //// Idle and ready for commands.
        Accepting = 0x15, //// Accept bill.  Waiting for NoteHeldInBezel event (in SMART Payout), NoteStored event (in normal mode with payout) or Returned event (in Cashbox mode).
        Stacking = 0x17,
        Returning = 0x18,
        Disabled = 0x19,
	    /// <summary>
	    /// Hold valid bill in escrow to prevent acceptance.  
        /// Send streaming HoldNote() command to maintain held state.  
        /// DisableBillValidator() command clears hold condition, but will be ignored while a bill is in the held state.
	    /// </summary>
        Holding = 0x1a, 
        Busy = 0x1b,
        Rejecting = 0x1c, //// Bill is being rejected.
        CassetteFull = 0x41,
        CassetteRemoved = 0x42,
        ValidatorJammed = 0x43, //// The validator is jammed.  Free the jammed bill by actuating the clear path mechanism located inside the transport area.
        BillJammed = 0x44,
        Cheated = 0x45,
        Pause = 0x46, //// The validator was paused.
        Failure = 0x47,
        Escrow = 0x80, //// A valid bill was read and the bill is in escrow. A UI indicator should be activated prompting the user to accept or reject the bill.
        BillStacked = 0x81, //// A bill has been stacked.
        BillReturned = 0x82,
        Dispensing = 0x83,
        Dispensed = 0x84,
        HopperJammed = 0x85,
        Halted = 0x86, //// Payout was halted by user.
        Timeout = 0x87, //// Command timeout of the hopper
        IncompletePayout = 0x88, //// Bill jammed or other reason, meaning payout was not completed
        Emptying = 0x89,
        Emptied = 0x8a, //// Emptying is completed
        SmartEmptying = 0x8b,
        SmartEmptied = 0x8c, //// Smart emptying is completed
        NoteStored = 0x8d, //// Bill is in cashbox (this state is in conjunction with acceptance. When cashbox mode is active, the item will be transferred to the hopper as change, assuming that the item is in escrow, dispenser is not full and selected payout value matches the note value.)
        NotePathOpen = 0x8e,
	    Floating = 0x8f,     
        Floated = 0x90,
        IncompleteFloat = 0x91,
        /// <summary>
        /// 0x92 is also ValidatorRejectCode.Barcode, so compare these values as ValidatorState, not
        /// as raw ints.
        /// </summary>
        NoteHeldInBezel = 0x92, //// Bill is held in the bezel
    };
}
