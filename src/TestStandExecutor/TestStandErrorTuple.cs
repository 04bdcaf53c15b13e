/*
 * Carries an error flag, code and message between the TestStand wrapper classes. A null tuple
 * means success throughout the program.
 */
using System.Runtime.InteropServices;

namespace NationalInstruments.Skyline.TestStandExecutor
{
    internal class TestStandErrorTuple
    {
        public bool ErrorOccurred
        {
            get;
            set;
        }

        public int ErrorCode
        {
            get;
            set;
        }

        public string ErrorMessage
        {
            get;
            set;
        }

        public TestStandErrorTuple(bool errorOccurred, int errorCode, string errorMessage)
        {
            ErrorOccurred = errorOccurred;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Sets ErrorOccurred to true, so any tuple built from a code and message counts as an
        /// error.
        /// </summary>
        public TestStandErrorTuple(int errorCode, string errorMessage)
            : this(true, errorCode, errorMessage)
        {
            
        }

        /// <summary>
        /// ErrorCode takes the exception's HRESULT value.
        /// </summary>
        public TestStandErrorTuple(COMException comException) 
            : this(comException.ErrorCode, comException.Message)
        {
            
        }
    }
}
