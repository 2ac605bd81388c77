using System;
using System.Collections.Generic;
using System.Text;
using Rhino;

namespace RalnoRio
{
    /// <summary>
    /// A tree of log entries: each node holds a level, creator, message, optional exception, begin
    /// and end times, and its children. The factories below link a new child to its parent in both
    /// directions.
    /// </summary>
    public class LogMessage
    {
        /// <summary>
        /// List of LogMessage objects on the next level
        /// </summary>
        List<LogMessage> nextLevelLogMessages = new List<LogMessage>();

        /// <summary>
        /// Log message text
        /// </summary>
        public string message { get; private set; }

        /// <summary>
        /// Character for one tab
        /// </summary>
        char tabchar = '\t';

        /// <summary>
        /// Timestamp at which effort to complete action starts
        /// </summary>
        DateTime timestampBegin;

        /// <summary>
        /// Timestamp at which effort to complete action ends
        /// </summary>
        DateTime timestampEnd;

        /// <summary>
        /// Log Message categorial summary
        /// </summary>
        LogMessageLevel level;

        /// <summary>
        /// What process logged the message, useful for filtering output of debugging log
        /// </summary>
        string creator;

        /// <summary>
        /// The exception that occurred at the root of the problem
        /// </summary>
        System.Exception exception;

        /// <summary>
        /// The LogMessage containing this LogMessage object
        /// </summary>
        LogMessage parent;

        /// <summary>
        /// Where to write trace logs to
        /// </summary>
        public static string traceDirectory;


        /// <summary>
        /// Private constructor, must use one of the factories below
        /// </summary>
        /// <param name="_level"></param>
        /// <param name="_message"></param>
        /// <param name="_parent"></param>
        /// <param name="_exception"></param>
        private LogMessage(LogMessageLevel _level, string _message, string _creator, LogMessage _parent = null, Exception _exception = null)
        {
            this.level = _level;
            this.message = _message;
            this.creator = _creator;
            this.parent = _parent;
            this.exception = _exception;
            // Duration() counts from construction, so create the entry when the work it describes
            // begins.
            timestampBegin = DateTime.UtcNow;
        }

        /// <summary>
        /// Add any LogMessage to the children of this instance
        /// </summary>
        /// <param name="lm"></param>
        public void AddChild(LogMessage lm)
        {
            // This does not set lm's parent, so Root() and Depth() on lm ignore this node. Adding
            // the same entry twice prints it twice.
            nextLevelLogMessages.Add(lm);
        }

        /// <summary>
        /// Add an enitre list of children to this instance
        /// </summary>
        /// <param name="lml"></param>
        public void AddChildren(List<LogMessage> lml)
        {
            foreach (LogMessage c in lml)
            {
                this.AddChild(c);
            }
        }

        /// <summary>
        /// Create a LogMessage of type "Info"
        /// </summary>
        /// <param name="_message"></param>
        /// <param name="_parent"></param>
        /// <param name="_exception"></param>
        /// <returns></returns>
        public static LogMessage Info(string _message, string _creator, LogMessage _parent = null, Exception _exception = null)
        {
            LogMessage child = new LogMessage(LogMessageLevel.Info, _message, _creator, _parent, _exception);
            if (_parent != null)
            {
                // The factory sets both links, so Root() and Depth() of the child reach this
                // parent.
                _parent.nextLevelLogMessages.Add(child);
            }
            return child;
        }

        /// <summary>
        /// Create a LogMessage of type "Warning"
        /// </summary>
        /// <param name="_message"></param>
        /// <param name="_parent"></param>
        /// <param name="_exception"></param>
        /// <returns></returns>
        public static LogMessage Warning(string _message, string _creator, LogMessage _parent, Exception _exception = null)
        {
            LogMessage child = new LogMessage(LogMessageLevel.Warning, _message, _creator, _parent, _exception);
            if (_parent != null)
            {
                _parent.nextLevelLogMessages.Add(child);
            }
            return child;
        }

        /// <summary>
        /// Create a LogMessage of type "Error"
        /// </summary>
        /// <param name="_message"></param>
        /// <param name="_parent"></param>
        /// <param name="_exception"></param>
        /// <returns></returns>
        public static LogMessage Error(string _message, string _creator, LogMessage _parent, Exception _exception = null)
        {
            LogMessage child = new LogMessage(LogMessageLevel.Error, _message, _creator, _parent, _exception);
            if (_parent != null)
            {
                _parent.nextLevelLogMessages.Add(child);
            }
            return child;
        }

        /// <summary>
        /// Timestamp the end of activity that this LogMessage represents
        /// </summary>
        public void TimestampEnd() { if (this.timestampEnd == DateTime.MinValue) { timestampEnd = DateTime.UtcNow; } }

        /// <summary>
        /// Access ending timestap for log item, or the current time if it's the end of an "ongoing" log item.
        /// </summary>
        /// <returns></returns>
        public DateTime TimestampEndOrNow() { if (this.timestampEnd == DateTime.MinValue) { return DateTime.UtcNow; } else { return this.timestampEnd; } }

        /// <summary>
        /// If message is already started, put the new stuff on a new line
        /// </summary>
        /// <param name="msg"></param>
        public void AddToMessage(string msg)
        {
            // message must not be null here. Example: "a" plus "b" gives "a", newline, "b". "a\n"
            // plus "b" gives "a\nb" with no extra newline.
            if (message.Length == 0)
            {
                message += msg;
            }
            else if (message.EndsWith(Environment.NewLine) || msg.StartsWith(Environment.NewLine))
            {
                message += msg;
            }
            else
            {
                StringBuilder sb = new StringBuilder(message);
                message = sb.Append(Environment.NewLine).Append(msg).ToString();
            }
        }
      
        /// <summary>
        /// Change level of this log message
        /// </summary>
        /// <param name="_level"></param>
        public void SetLevel(LogMessageLevel _level)
        {
            this.level = _level;
        }

        /// <summary>
        /// Get maximum log priority in this entire tree
        /// </summary>
        /// <returns></returns>
        public LogMessageLevel MaxLevel()
        {
            // Error is the last enum value, so nothing in the subtree can raise it further.
            if (this.level == LogMessageLevel.Error) { return level; }

            LogMessageLevel lm = level;
            foreach (LogMessage l in nextLevelLogMessages)
            {
                LogMessageLevel l_level = l.MaxLevel();
                // Comparison uses the declaration order Info < Warning < Error; reordering
                // LogMessageLevel changes the result.
                if (l_level > lm) { lm = l_level; }
                if (lm == LogMessageLevel.Error) { return lm; }
            }
            return lm;
        }

        /// <summary>
        /// Create Log message
        /// </summary>
        /// <returns></returns>
        public string ToString(string prefix = "")
        {
            StringBuilder msg = new StringBuilder();

            // Output is the header, message, exception and children, each child indented by one
            // more tab, then a closing line.
            ToStringAllButLastLine(ref prefix, ref msg);

            // The closing line has no trailing newline; the parent adds one after each child it
            // prints.
            ToStringLastLine(ref prefix, ref msg);

            return msg.ToString();
        }

        /// <summary>
        /// Create Log message
        /// </summary>
        /// <returns></returns>
        public string ToStringShort(string prefix = "")
        {
            StringBuilder msg = new StringBuilder();

            // Opening line
            msg.Append(prefix).Append(timestampBegin.ToString("o")).Append(" ").Append(Enum.GetName(typeof(LogMessageLevel), this.level));
            // creator must not be null; an empty creator is left out of the line.
            if (this.creator.Length > 0) { msg.Append(" ").Append(this.creator); }
            msg.Append(Environment.NewLine);

            // Print this message
            if (this.message.Length > 0) { msg.Append(prefix).Append(this.message).Append(Environment.NewLine); }

            // Print this message's exception
            if (this.exception != null) { msg.Append(prefix).Append(this.exception.ToString()).Append(Environment.NewLine); }

            // The short form leaves out all children.
            ToStringLastLine(ref prefix, ref msg);

            return msg.ToString();
        }

        /// <summary>
        /// Create string output for log
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="msg"></param>
        void ToStringAllButLastLine(ref string prefix, ref StringBuilder msg)
        {
            // Opening line
            msg.Append(prefix).Append(timestampBegin.ToString("o")).Append(" ").Append(Enum.GetName(typeof(LogMessageLevel), this.level));
            if (this.creator.Length > 0) { msg.Append(" ").Append(this.creator); }
            msg.Append(Environment.NewLine);

            // Print this message
            if (this.message.Length > 0) { msg.Append(prefix).Append(this.message).Append(Environment.NewLine); }

            // Print this message's exception
            if (this.exception != null) { msg.Append(prefix).Append(this.exception.ToString()).Append(Environment.NewLine); }

            // Print all sub messages
            foreach (LogMessage l in nextLevelLogMessages)
            {
                // Only the first line of a multi-line message or exception gets the prefix; later
                // lines are not indented.
                string subMessage = l.ToString(prefix + tabchar);
                msg.Append(subMessage).Append(Environment.NewLine);
            }
        }

        /// <summary>
        /// End-of-track for log
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="msg"></param>
        void ToStringLastLine(ref string prefix, ref StringBuilder msg)
        {
            // An entry that has not ended shows the current time, so its printed duration grows
            // with each call.
            msg.Append(prefix).Append(this.TimestampEndOrNow().ToString("o")).Append(" ").Append(Enum.GetName(typeof(LogMessageLevel), this.level));
            if (this.creator.Length > 0) { msg.Append(" ").Append(this.creator); }
            msg.Append(" ").Append(this.Duration());
        }

        /// <summary>
        /// Returns the root of this tree
        /// </summary>
        /// <returns></returns>
        public LogMessage Root() {
            LogMessage lm = this;
            // Follows only the parent links set by the factories.
            while (lm.parent != null) { lm = lm.parent; }
            return lm;
        }


        /// <summary>
        /// The depth of the tree at this log node (zero if root)
        /// </summary>
        /// <returns></returns>
        public int Depth()
        {
            int depth = 0;
            LogMessage lm = this;
            while (lm.parent != null) { lm = lm.parent; depth++; }
            return depth;
        }

        /// <summary>
        /// Measure duration from beginning of this log cluster to now or the ending time stamp in milliseconds
        /// </summary>
        /// <returns></returns>
        public Double Duration()
        {
            return (this.TimestampEndOrNow() - timestampBegin).TotalMilliseconds;
        }

        /// <summary>
        /// Does a recursive search for the first event from a given creator, and returns its duration in milliseconds.
        /// </summary>
        /// <param name="_creator"></param>
        /// <returns></returns>
        public Double Duration(string _creator)
        {
            // Depth-first, parent before children, in insertion order. Returns -1 when no entry in
            // the subtree has that creator.
            if (this.creator == _creator)
            {
                return this.Duration();
            }
            else
            {
                if (this.nextLevelLogMessages.Count > 0)
                {
                    foreach (LogMessage l in this.nextLevelLogMessages)
                    {
                        double d = l.Duration(_creator);
                        // A zero duration is a valid match; only the -1 "not found" value is
                        // skipped.
                        if (d >= 0) { return d; }
                    }
                }
                // Below search has not yet found the creator, so return by saying we haven't found the correct creator
                return -1.0;
            }
        }

        /// <summary>
        /// Does a recursive search for the first event from a given creator,
        /// and returns its duration plus the sum of all other events with that creator for a "complete" interaction with that creator.
        /// </summary>
        /// <param name="_creator"></param>
        /// <returns></returns>
        public Double DurationComplete(string _creator)
        {
            // Stops at a matching entry, so same-creator entries nested under it are not added
            // again. Example: a root with children A (match, 5 ms) and B, where B has child C
            // (match, 3 ms), gives 8 ms. No match gives 0.
            if (this.creator == _creator)
            {
                return this.Duration();
            }
            else
            {
                if (this.nextLevelLogMessages.Count > 0)
                {
                    Double tally = 0.0;
                    foreach (LogMessage l in this.nextLevelLogMessages)
                    {
                        tally += l.DurationComplete(_creator);
                    }
                    return tally;
                }
                else
                {
                    return 0.0;
                }

            }
        }

        /// <summary>
        /// Is there any difference between this and another log message, or it's progeny?
        /// </summary>
        /// <param name="lm"></param>
        /// <returns></returns>
        public bool IsDifferentFrom(LogMessage lm, int nChar = 0)
        {
            // Equal child counts let the paired walk below visit every child. Timestamps, creator
            // and exception are never compared.
            if (this.nextLevelLogMessages.Count != lm.nextLevelLogMessages.Count) { return true; }
            if (this.level != lm.level) { return true; }
            // nChar < 0 compares whole messages, 0 ignores messages, and > 0 compares only the
            // first nChar characters.
            if ((nChar < 0) && (this.message != lm.message)) { return true; }
            // Math.Min keeps Substring in range. With nChar 3, "ab" and "abc" still differ, while
            // "abcX" and "abcY" match.
            if ((nChar > 0) && (this.message.Substring(0,Math.Min(nChar,this.message.Length)) != lm.message.Substring(0,Math.Min(nChar,lm.message.Length)))) { return true; }

            using (IEnumerator<LogMessage> i = this.nextLevelLogMessages.GetEnumerator())
            {
                using (IEnumerator<LogMessage> j = lm.nextLevelLogMessages.GetEnumerator())
                {
                    while (i.MoveNext() && j.MoveNext())
                    {
                        LogMessage m = i.Current;
                        LogMessage n = j.Current;
                        if (m.IsDifferentFrom(n, nChar) == true) { return true; }
                    }
                }
            }

            return false;
        }

        static LogMessage()
        {
        }

        /// <summary>
        /// Write a log message to a Rhino Command Line.
        /// </summary>
        /// <param name="lm"></param>
        public void WriteToRhinoConsole(bool blnShort = false)
        {
            if (blnShort == true)
            {
                RhinoApp.WriteLine(ToStringShort(""));
            }
            else
            {
                string outMessage = ToString("");
                // Text goes out in pieces of at most 512 characters. Write adds no newline, so the
                // pieces join up and only the last one ends the line. Example: 1100 characters go
                // out as 512, 512 and 76. A piece may split a line.
                int cMax = 512;
                while (outMessage.Length > 0)
                {
                    if (outMessage.Length <= cMax) 
                    { 
                        RhinoApp.WriteLine(outMessage);
                        break;
                    }
                    RhinoApp.Write(outMessage.Substring(0,cMax));
                    outMessage = outMessage.Substring(cMax);
                }
            }            

           
        }
    }
    
}
