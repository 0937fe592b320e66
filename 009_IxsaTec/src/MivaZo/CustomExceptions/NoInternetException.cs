using System;


namespace MivaZo.CustomExceptions
{
    public class NoInternetException : Exception
    {
        public NoInternetException()
        {
            
        }
    }
}
