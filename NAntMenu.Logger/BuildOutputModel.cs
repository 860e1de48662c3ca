/*
 * Holds the dialog's output rows, each pairing a NAnt Level with its line of text, in a
 * BindingList created empty so messages can be added at once.
 */
using System.ComponentModel;
using NAnt.Core;

namespace NAntMenu.Logger {
    public class BuildOutputModel {
        public BindingList<OutputMessage> Messages { get; set; }

        public BuildOutputModel() {
            Messages = new BindingList<OutputMessage>();
        }
    }

    public class OutputMessage {
        public Level Level { get; set; }
        public string Description { get; set; }
        
        public OutputMessage(Level level, string description) {
            Level = level;
            Description = description;
        }
    }
}
