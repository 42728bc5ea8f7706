/*
 * An exception that carries a ValidatorStatusCode. Each constructor stores the code it is given,
 * and after that the code can only be read.
 */
using System;

namespace NVValidatorTest.Validator.Enums.Exceptions
{
    public class ValidatorException : Exception
    {
        private ValidatorStatusCode _validatorStatusCode = ValidatorStatusCode.STATUS_OK;
        public ValidatorException(ValidatorStatusCode code)
        {
            this._validatorStatusCode = code;            
        }
        /// <summary>
        /// Passes the message to the base Exception and keeps the status code.
        /// </summary>
        public ValidatorException(ValidatorStatusCode code, string message) : base(message)
        {
            this._validatorStatusCode = code;
        }
        public ValidatorStatusCode ValidatorStatusCode
        {
            get => _validatorStatusCode;              
        }
    }
}
