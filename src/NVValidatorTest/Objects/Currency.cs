/*
 * Describes a currency by a numeric id, a full name and a short name, and can be serialized as a
 * data contract. Equality, hashing and ordering compare only the id, so the names never affect
 * these comparisons. ToString returns the short name.
 */
using System;
using System.Runtime.Serialization;


namespace NVValidatorTest.Objects
{
    [Serializable]
    [DataContract(Name = "Currency", Namespace = "")]
    public class Currency : IComparable
    {
        [DataMember]
        private int currencyId;

        [DataMember(EmitDefaultValue = false)]
        private string currencyName;

        [DataMember(EmitDefaultValue = false)]
        private string currencyShortName;


        public Currency()
        {
        }

        public Currency(int currencyId, string currencyName, string currencyShortName)
        {
            this.currencyId = currencyId;
            this.currencyName = currencyName;
            this.currencyShortName = currencyShortName;
        }

        public override string ToString()
        {
            return currencyShortName;
        }

        /// <summary>
        /// Orders currencies by id, so for ids 1 and 3 the result is negative. Any argument that is
        /// not a Currency, null included, throws ArgumentException.
        /// </summary>
        public int CompareTo(Object obj)
        {
            if (obj is Currency)
            {
                var eq = obj as Currency;
                return currencyId.CompareTo(eq.CurrencyID);
            }
            else
            {
                throw new ArgumentException("Object is not a Currency");
            }
        }

        public override int GetHashCode()
        {
            return currencyId.GetHashCode();
        }

        /// <summary>
        /// Two instances with the same id are equal even if their names differ, for example (2,
        /// "A", "X") and (2, "B", "Y").
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var xObj = obj as Currency;

            if (xObj == null)
                return false;

            return currencyId == xObj.currencyId;
        }

        /// <summary>
        /// The hash code comes from this id, so changing it while the instance is a key in a hashed
        /// collection makes that key impossible to find.
        /// </summary>
        public int CurrencyID
        {
            get{ return currencyId; }
            set{ currencyId = value; }
        }

        public string CurrencyName
        {
            get{ return currencyName; }
            set{ currencyName = value; }
        }

        public string CurrencyShortName
        {
            get{ return currencyShortName; }
            set{ currencyShortName = value; }
        }
    }
}
