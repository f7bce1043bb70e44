/*
 * Answers the "calc" chat command by evaluating an arithmetic expression and replying with the
 * result. The host hands in a utility object through the Utility setter. IrcEvent screens the
 * expression with IsArithmetic and then runs it as a SELECT through that object's storage manager.
 * The reply is the first cell of the returned table. Rejected, empty or failing evaluations all
 * get the same apology line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Brarelor.Cowbell;

namespace CBCalc
{
    public class Plugin : ICowbellPlugin
    {
        #region Plugin Vars

        private List<CowbellPluginSetting> Settings = new List<CowbellPluginSetting>();
        private List<CowbellCommandDefinition> CommandList = new List<CowbellCommandDefinition>();

        /// <summary>
        /// Only assigned through the Utility setter. If it was never set, the dereference in
        /// IrcEvent throws inside the try block, and the user gets the failure message.
        /// </summary>
        private CowbellUtility CBUtility;
        
        #endregion

        #region Plugin Properties

        public CowbellUtility Utility
        {
            set { CBUtility = value; }
        }

        public string PluginVersion
        {
            get { return "1.0.0"; }
        }

        public string PluginID
        {
            get { return "{2F938470-00F0-47b1-8F4A-B429B3EEED30}"; }
        }

        public string PluginName
        {
            get { return "Cowbell Calculator"; }
        }

        public string PluginDescription
        {
            get { return "Provides the results of mathematical equations"; }
        }

        public string PluginCopyright
        {
            get { return "2010 Selsalia Software"; }
        }

        public List<CowbellPluginSetting> PluginSettings
        {
            get
            {
                return Settings;
            }
        }

        public List<CowbellCommandDefinition> PluginCommands
        {

            get
            {
                // The list is filled on the first read. The count check stops later reads from
                // adding a duplicate "calc" entry.
                if (CommandList.Count == 0)
                {
                    CommandList.Add(new CowbellCommandDefinition("calc", "Work out the result of an equation.", CowbellUserLevel.User));
                }

                return CommandList;



            }
        }

        public CowbellEvents HandleEvents
        {
            get
            {

                return CowbellEvents.Command;
            }
        }

        #endregion

        public CowbellOutput IrcEvent(CowbellEventValues cev)
        {

            CowbellOutput cbOutput = new CowbellOutput();

            if (cev.EventType == CowbellEvents.Command)
            {


                // EventData[0] is the command word, matched case-insensitively, and EventData[1]
                // is the expression. A bare "calc" with no expression falls through and returns an
                // output with no lines.
                if (cev.EventData[0].ToLower() == "calc" && cev.EventData.Count > 1)
                {
                    if (!IsArithmetic(cev.EventData[1]))
                    {
                        cbOutput.Lines.Add(new CowbellOutputLine("I was unable to calculate that equation.", cev.ReplyTarget, CowbellOutputType.Message));
                        return cbOutput;
                    }

                    // Calculate
                    try
                    {

                        // For example, "2+3*4" becomes "SELECT 2+3*4", and the first column of the
                        // first row holds the value the database computed, 14.
                        DataTable r = CBUtility.StorageManager.GetCustomData("SELECT " + cev.EventData[1]);
                        if(r.Rows.Count > 0)
                        {
                            cbOutput.Lines.Add(new CowbellOutputLine("Result: " + r.Rows[0][0].ToString(), cev.ReplyTarget, CowbellOutputType.Message));
                        }
                        else
                        {
                          cbOutput.Lines.Add(new CowbellOutputLine("I was unable to calculate that equation.", cev.ReplyTarget, CowbellOutputType.Message));

                        }
                    }
                    catch
                    {
                        // Any exception lands here, for example a malformed expression such as
                        // "(2+" that passes the character screen but not the query parser.
                        cbOutput.Lines.Add(new CowbellOutputLine("I was unable to calculate that equation.", cev.ReplyTarget, CowbellOutputType.Message));
                    }
                    
                }
            }

            return cbOutput;
        }

        private static bool IsArithmetic(string expression)
        {
            if (string.IsNullOrEmpty(expression))
            {
                return false;
            }

            foreach (char c in expression)
            {
                // IndexOf returns -1 for characters outside the operator set. So "12 % 5" passes,
                // while "2^3" is rejected at '^'. Whitespace includes tabs and newlines.
                if (!(c >= '0' && c <= '9') && !char.IsWhiteSpace(c) && "+-*/%().".IndexOf(c) < 0)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
