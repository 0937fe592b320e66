/*
 * Exception with a title, custom text and integer Type; the base Message stays the default.
 */
using System;
namespace IxsaTec.CustomExceptions
{
    public class CustomMessageException : Exception
    {
        public string MessageTitle { get; set; }

        public string CustomMessage { get; set; }

        public int Type { get; set; }

        public CustomMessageException() : base(){ }
    }
}
