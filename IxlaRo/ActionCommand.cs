/*
 * Holds one command sent to a widget: a target id, a page id, an action code, a value and four
 * flags. It converts the command to and from two wire forms. Encode and Decode use a 27-character
 * hex string with the flags packed into one letter. EncodeBinary and DecodeBinary use a fixed
 * 15-byte record. The two forms order their fields differently, and only the binary form narrows
 * Value to 16 bits.
 */
namespace IxlaRo
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    public class ActionCommand
    {
        /// <summary>
        /// Aliased members share a numeric code, so after decoding they cannot be told apart from
        /// the member that first used that code; for example Write and MoveEnd both come back as 0.
        /// </summary>
        public enum Action
        {
            PressOrRelease = 0,
            SetValue = 1,
            RequestStatus = 2,
            Error = 3,
            HoldSwitchHeartBeat = 4,
            ToggleEnable = 5,
            JCmd = 6,
            ACAM = 7,
            Write = PressOrRelease,
            MoveEnd = PressOrRelease,
            MoveLocation = SetValue,
            PageConfig = ToggleEnable
        }

        private readonly int UPPERCASE_A = 65;

        private readonly int COMMAND_LENGTH_BINARY = 15;

        public Action MobileCommand { get; set; }
        public int Value { get; set; }
        public int Id { get; set; }
        public int PageId { get; set; }
        public bool IsPressed { get; set; }
        public bool IsSliding { get; set; }
        public bool On { get; set; }
        public bool Fault{ get; set; }

        public string Encode()
        {
            string encodedCommand = "";
            // The layout is fixed-width, and Decode reads it back at offsets 0, 8, 16, 18 and 26,
            // 27 characters in all. X8 writes the 32-bit two's complement, so an Id of -1 becomes
            // FFFFFFFF and Convert.ToInt32 in base 16 turns it back into -1.
            encodedCommand += Id.ToString("X8");
            encodedCommand += PageId.ToString("X8");

            encodedCommand += ((int)MobileCommand).ToString("X2");

            encodedCommand += Value.ToString("X8");

            encodedCommand += EncodeBools().ToString();

            return encodedCommand;
        }

        public byte[] EncodeBinary()
        {
            byte[] commandBytes = new byte[COMMAND_LENGTH_BINARY];      // 4+4+1+2+4

            commandBytes[0] = (byte)MobileCommand;
            // Value is narrowed to Int16, so only -32768 to 32767 survive the round trip; 70000
            // (0x11170) loses its upper bits and DecodeBinary reads 4464. BitConverter uses the
            // machine's byte order here and for Id and PageId.
            BitConverter.GetBytes((Int16)Value).CopyTo(commandBytes, 1);
            BitConverter.GetBytes(Id).CopyTo(commandBytes, 3);
            BitConverter.GetBytes(PageId).CopyTo(commandBytes, 7);
            commandBytes[11] = IsPressed ? (byte)0x1 : (byte)0x00;
            commandBytes[12] = IsSliding ? (byte)0x1 : (byte)0x00;
            commandBytes[13] = On ? (byte)0x1 : (byte)0x00;
            commandBytes[14] = Fault ? (byte)0x1 : (byte)0x00;

            return commandBytes;
        }

        public void Decode(string encodedCommand)
        {
            const int idLength = 8;
            // Substring throws ArgumentOutOfRangeException if the string is shorter than the 27
            // characters Encode writes; any characters after them are ignored.
            string idString = encodedCommand.Substring(0, idLength);

            const int pageIdLength = 8;
            string pageIdString = encodedCommand.Substring(idLength, pageIdLength);

            const int commandLength = 2;
            string commandString = encodedCommand.Substring(idLength + pageIdLength, commandLength);

            const int valueLength = 8;
            string valueString = encodedCommand.Substring(idLength + pageIdLength + commandLength, valueLength);

            const int boolsLength = 1;
            string boolSection = encodedCommand.Substring(idLength + pageIdLength + commandLength + valueLength, boolsLength);

            Id = Convert.ToInt32(idString, 16);
            PageId = Convert.ToInt32(pageIdString, 16);

            MobileCommand = (Action)Convert.ToInt32(commandString, 16);
            Value = Convert.ToInt32(valueString, 16);

            DecodeBools(boolSection);
        }

        public void DecodeBinary(byte[] encodedCommand)
        {
            // An array shorter than 15 bytes is ignored without error and every property keeps its
            // old value; bytes past the fifteenth are never read.
            if (encodedCommand.Length >= COMMAND_LENGTH_BINARY)     // 4+4+1+2+4
            {
                MobileCommand = (Action)encodedCommand[0];
                Value = BitConverter.ToInt16(encodedCommand, 1);
                Id = BitConverter.ToInt32(encodedCommand, 3);
                PageId = BitConverter.ToInt32(encodedCommand, 7);
                IsPressed = encodedCommand[11] != 0;
                IsSliding = encodedCommand[12] != 0;
                On = encodedCommand[13] != 0;
                Fault = encodedCommand[14] != 0;
            }
        }

        // Combines the bools stored in the lower 4 bits of a byte and 
        //  starts from the letter  A
        private char EncodeBools()
        {
            // Each flag takes one bit, with IsPressed highest, so the result runs from 'A' (all
            // false) to 'P' (all true). With IsPressed and On set, 8 | 2 = 10 and 'A' + 10 gives
            // 'K'.
            int convert_bool = UPPERCASE_A;
            int bool_section;
            int isPressed = IsPressed ? 1 : 0;
            int isSliding = IsSliding ? 1 : 0;
            int isOn = On ? 1 : 0;
            int isFaulted = Fault ? 1 : 0;
            bool_section = (isPressed << 3) | (isSliding << 2) | (isOn << 1) | (isFaulted);

            convert_bool += bool_section;

            return (char)convert_bool;
        }

        // Pulls bits out of character starting from A
        private void DecodeBools(string boolSection)
        {
            int bool_section = boolSection[0];
            // Subtracting 'A' restores the packed value, and only its lowest four bits are tested,
            // so 'K' gives 10 and sets IsPressed and On.
            bool_section = bool_section - UPPERCASE_A;

            IsPressed = (bool_section >> 3 & 1) == 1;
            IsSliding = (bool_section >> 2 & 1) == 1;
            On = (bool_section >> 1 & 1) == 1;
            Fault = (bool_section & 1) == 1;
        }
    }
}
