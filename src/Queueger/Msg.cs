/*
 * Timestamped log message holding text, a type and an optional exception; the shorter constructors
 * stamp DateTime.Now and chain to the full one. ToString gives the time, a tab, the text and a
 * newline, leaving out type and exception. A message built from an exception alone prints an empty
 * text.
 */
using System;

namespace VALRELIO.Services.AccessGate.Common.Queueger
{
    public class Msg
    {
        public DateTime Datetime { get; set; }

        public string Text { get; set; }

        public MsgType Type { get; set; }

        public Exception Exception { get; set; }

        public Msg() : this("", MsgType.Unknown)
        { }

        public Msg(string text, MsgType type) : this(DateTime.Now, text, type)
        { }

        public Msg(Exception exception, MsgType type) : this(DateTime.Now, null, type, exception)
        { }

        public Msg(DateTime datetime, string text, MsgType type, Exception exception = null)
        {
            Datetime = datetime;
            Type = type;
            Text = text;
            Exception = exception;
        }

        public override string ToString()
        {
            return Datetime.ToString() + "\t" + Text + "\n";
        }
    }
}
