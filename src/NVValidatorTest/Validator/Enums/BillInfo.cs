namespace NVValidatorTest.Validator.Enums
{
    /// <summary>
    /// One bill table entry, as stored in m_MapBillTab under its bill index.
    /// </summary>
    public class BillInfo
    {
        public ulong UlDenomination; // denomination of bill
        public ValidatorCurrency ValidatorCurrency; // country code of bill
        public bool BEnabled; // set if the bill is enabled/supported
        public bool BEscrow; // set if the bill is enhanced for escrow
        public bool BHighSecurity; // set if the bill is enhanced for high-security

        /// <summary>
        /// Marks an entry for counterfeit notes.
        /// </summary>
        public bool BFake;
    }
}
