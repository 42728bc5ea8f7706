/*
 * Describes one bill entry to be paid out. It always has a denomination, a count and a type id,
 * and can also have a currency, a count of failed tries and a fake flag. The serializer reads and
 * writes the private fields directly, so the property setters are never used during serialization.
 * Fields marked EmitDefaultValue = false are left out of the output while they hold their default,
 * which for billTypeId means a type id of 0 is not written.
 */
using System.Runtime.Serialization;

namespace NVValidatorTest.Validator.Enums
{
    /// <summary>
    /// Класс с информацией о купюре, которую необходимо выплатить.
    /// </summary>
    [DataContract(Name = "BillsInfo", Namespace = "")]
    public class BillsInfo
    {    
        /// <summary>
        /// Номинал купюры. 
        /// </summary>
        [DataMember]
        private decimal denomination;

        /// <summary>
        /// Количество неудачных попыток.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private int? unsuccessfulTries;

        /// <summary>
        /// Количество купюр.
        /// </summary>
        [DataMember]
        private int billsCount;

        /// <summary>
        /// Тип валюты.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private Objects.Currency currency;

        /// <summary>
        /// Настоящая/фальшивая
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private bool? fake;

        /// <summary>
        /// Тип купюры
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        private int billTypeId;

        /// <summary>
        /// Leaves every field at its default: zero for the numbers and null for the currency and
        /// the nullable values.
        /// </summary>
        public BillsInfo()
        {
        }

        /// <summary>
        /// Sets only the three required values, so the currency, the failed-try count and the fake
        /// flag stay null until they are assigned.
        /// </summary>
        public BillsInfo(decimal denomination, int billsCount, int billTypeId)
        {
            this.denomination = denomination;
            this.billsCount = billsCount;
            this.billTypeId = billTypeId;
        }

        public decimal Denomination
        {
            get { return denomination; }
            set { denomination = value; }
        }

        public int BillsCount
        {
            get { return billsCount; }
            set { billsCount = value; }
        }

        public Objects.Currency Currency
        {
            get { return currency; }
            set { currency = value; }
        }

        /// <summary>
        /// Null means the count was never set and is not serialized. This is different from 0,
        /// which is written as a value.
        /// </summary>
        public int? UnsuccessfulTries
        {
            get { return unsuccessfulTries; }
            set { unsuccessfulTries = value; }
        }

        public bool? Fake
        {
            get { return fake; }
            set { fake = value; }
        }

        public int BillTypeId
        {
            get { return billTypeId; }
            set { billTypeId = value; }
        }
    }
}
