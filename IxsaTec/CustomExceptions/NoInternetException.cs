/*
 * Exception with only a parameterless constructor, carrying no message, inner exception or extra
 * data.
 */
using System;


namespace IxsaTec.CustomExceptions
{
    public class NoInternetException : Exception
    {
        public NoInternetException()
        {
            
        }
    }
}
