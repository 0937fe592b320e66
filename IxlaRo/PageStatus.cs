/*
 * Holds a page id and its list of ActionCommand objects. CommandsString exposes that list as an
 * array of encoded strings for transport. Reading it encodes each command; assigning it decodes
 * each string and appends the result.
 */
using System.Collections.Generic;
using System.Linq;

namespace IxlaRo
{
    public class PageStatus
    {
        public string[] CommandsString
        {
            get
            {
                return (EncodeCommands());
            }
            set
            {
                // Assigning appends rather than replaces, so assigning twice keeps both sets of
                // commands, and a null array adds nothing.
                ParseCommandString(value);
            }
        }

        public int PageId { get; set; }

        private List<ActionCommand> Commands = new List<ActionCommand>();

        private string[] EncodeCommands()
        {
            List<string> tempStrList = new List<string>();
            foreach (ActionCommand command in Commands)
            {
                tempStrList.Add(command.Encode());
            }
            return tempStrList.ToArray();
        }

        private void ParseCommandString(string[] commands)
        {
            if (commands != null)
            {
                foreach (string commandString in commands)
                {
                    var command = new ActionCommand();
                    command.Decode(commandString);
                    Commands.Add(command);
                }
            }
        }

        public void AddCommand(ActionCommand aCommand)
        {
            if (aCommand != null)
            {
                Commands.Add(aCommand);
            }
        }

        public List<ActionCommand> GetCommands()
        {
            // Callers get the live list, not a copy, so any change they make alters what
            // CommandsString encodes.
            return Commands;
        }
    }
}
