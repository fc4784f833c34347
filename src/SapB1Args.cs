/*
 * Carries an item event together with an optional form; handlers look up the form by UID when Form
 * is null.
 */
using SAPbouiCOM;
using System;

namespace skill.adept
{
    class SapB1Args
    {
        public ItemEvent ItemArgs { get; set; }
        public Form Form { get; set; } = null;
        public Boolean ActionSuccess { get; set; } = true;
    }
}
