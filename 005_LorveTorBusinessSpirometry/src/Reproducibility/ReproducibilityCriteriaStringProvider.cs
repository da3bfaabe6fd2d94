/*
 * Turns reproducibility outcomes, criteria set names and message lists into display text through
 * the resource provider given at construction. Result types and titles map to fixed resource keys,
 * with "??" for unmapped values, and GetMessages formats each message's resource text with its
 * parameters and joins them into one string.
 */
using LorveTor.Common;
using System.Collections.Generic;

namespace LorveTor.Business.Spirometry.Reproducibility
{
    public class ReproducibilityCriteriaStringProvider
    {
        private readonly IResourceProvider _rp;

        public ReproducibilityCriteriaStringProvider(IResourceProvider rp)
        {
            _rp = rp;
        }

        public string GetResultType(ReproducibilityCriteriaResultType type)
        {
            // Relaxed and non-relaxed variants of each outcome share one resource string, so the
            // text does not show which kind it was.
            switch (type)
            {
                case ReproducibilityCriteriaResultType.CriteriaNotMet:
                case ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed:
                    return _rp.GetString("ReproducabilityCriteria_NotMet");
                case ReproducibilityCriteriaResultType.Indeterminable:
                case ReproducibilityCriteriaResultType.IndeterminableRelaxed:
                    return _rp.GetString("ReproducabilityCriteria_Undetermined");
                case ReproducibilityCriteriaResultType.CriteriaMet:
                case ReproducibilityCriteriaResultType.CriteriaMetRelaxed:
                    return _rp.GetString("ReproducabilityCriteria_Met");
                default:
                    return "??";
            }
        }

        public string GetTitle(AcceptanceCriteriaTypes type)
        {
            // Each title is the AcceptanceCriteriaSet text followed by the set's name in brackets
            // and a colon, for example "Set (BTS):" when those two resources return Set and BTS.
            switch (type)
            {
                case AcceptanceCriteriaTypes.ATSERS2019:
                    return $"{_rp.GetString("AcceptanceCriteriaSet")} ({_rp.GetString("AcceptanceCriteriaATSERS2019")}):";
                case AcceptanceCriteriaTypes.ATSERS:
                    return $"{_rp.GetString("AcceptanceCriteriaSet")} ({_rp.GetString("AcceptanceCriteriaATSERS")}):";
                case AcceptanceCriteriaTypes.BTS:
                    return $"{_rp.GetString("AcceptanceCriteriaSet")} ({_rp.GetString("AcceptanceCriteriaBTS")}):";
                case AcceptanceCriteriaTypes.Custom:
                    return $"{_rp.GetString("AcceptanceCriteriaSet")} ({_rp.GetString("AcceptanceCriteriaCustom")}):";
                case AcceptanceCriteriaTypes.ARTP:
                    return $"{_rp.GetString("AcceptanceCriteriaSet")} ({_rp.GetString("AcceptanceCriteriaARTP")}):";
                default:
                    return "??";
            }
                
        }

        /// <summary>
        /// Compares MessageID with msg by ordinal string equality and keeps scanning after a match;
        /// an empty list returns false.
        /// </summary>
        public bool ContainsMsg(List<ReproducibilityCriteria.ReproducibilityMessage> messages, string msg)
        {
            var ret = false;
            foreach (ReproducibilityCriteria.ReproducibilityMessage message in messages)
            {
                if (message.MessageID == msg)
                {
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Joins the messages in list order with ",\n " between them, so two messages A and B give
        /// A's text, a comma, a line break, a space, then B's text; an empty list returns an empty
        /// string.
        /// </summary>
        public string GetMessages(List<ReproducibilityCriteria.ReproducibilityMessage> messages)
        {
            string strToRet = "";
            if (messages.Count > 0)
            {
                foreach (ReproducibilityCriteria.ReproducibilityMessage message in messages)
                {
                    // An empty result so far marks the first message, so an entry whose text comes
                    // out empty leaves the next one without a separator too.
                    if (strToRet == "")
                    {
                        try
                        {
                            // With two or more parameters the second is cast to string and looked
                            // up as a resource key before formatting; otherwise only the first
                            // parameter is formatted in.
                            if (message.Params.Length > 1)
                                strToRet = string.Format(_rp.GetString(message.MessageID),
                                    message.Params[0], _rp.GetString((string)message.Params[1]));
                            else
                                strToRet = string.Format(_rp.GetString(message.MessageID),
                                    message.Params[0]);
                        }
                        catch
                        {
                            // Any exception while formatting, such as null or empty Params, a
                            // non-string second parameter or a format mismatch, falls back to the
                            // unformatted resource text.
                            strToRet = _rp.GetString(message.MessageID);
                        }
                    }
                    else
                    {
                        try
                        {
                            if (message.Params.Length > 1)
                                strToRet = strToRet + ",\n " + string.Format(_rp.GetString(message.MessageID),
                                    message.Params[0], _rp.GetString((string)message.Params[1]));
                            else
                                strToRet = strToRet + ",\n " + string.Format(_rp.GetString(message.MessageID),
                                    message.Params[0]);
                        }
                        catch
                        {
                            strToRet = strToRet + ",\n " + _rp.GetString(message.MessageID);
                        }
                        
                    }
                }
            }
            return strToRet;
        }
    }
}
