/*
 * Event arguments that carry one PENConditionData value, stored and returned through conditionData
 * without any checks.
 */
using System;

namespace eBeam
{
    public class PenConditionEvent : EventArgs
    {
        private PENConditionData _conditionData;

        public PENConditionData conditionData
        {
            get { return _conditionData; }
            set
            {
                _conditionData = value;
            }
        }
    }
}
