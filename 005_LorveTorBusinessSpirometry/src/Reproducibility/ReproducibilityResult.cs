/*
 * Holds the outcome of one reproducibility check for one stage: its result type, a list of
 * untranslated message keys with their arguments, and a variability summary string.
 * GetStageResultString turns the result type into a status key, with an optional stage label in
 * front.
 */
using System;
using System.Collections.Generic;
namespace LorveTor.Business.Spirometry.Reproducibility;

public class ReproducibilityResult
{
    private ReproducibilityCriteriaResultType resultType;
    private List<ReproducibilityCriteria.ReproducibilityMessage> messageList;
    private String varMessage;

    /// <summary>
    /// Starts with an empty list and an empty summary so the checks can append without null checks;
    /// ResultType keeps its enum default until it is set.
    /// </summary>
    public ReproducibilityResult()
    {
        this.messageList = new List<ReproducibilityCriteria.ReproducibilityMessage>();
        VarMessage = "";
    }

    public int Stage { get; set; }

    public ReproducibilityCriteriaResultType ResultType
    {
        get
        {
            return resultType;
        }
        set
        {
            resultType = value;
        }
    }

    public List<ReproducibilityCriteria.ReproducibilityMessage> MessageList
    {
        get
        {
            return messageList;
        }
        set
        {
            messageList = value;
        }
    }

    public String VarMessage
    {
        get
        {
            return varMessage;
        }
        set
        {
            varMessage = value;
        }
    }

    /// <summary>
    /// A null or empty label switches the format to the key alone; otherwise the label and key are
    /// joined by a space, so label 2 with CriteriaNotMet gives "2 ReproducabilityCriteria_NotMet".
    /// Relaxed types map to the same keys as forced ones, and CriteriaMetRelaxed or any other
    /// unlisted type falls through to the Met key.
    /// </summary>
    public String GetStageResultString(string testStageString)
    {
        string format = "{0} {1}";
        if(string.IsNullOrEmpty(testStageString))
        {
            format = "{1}";
        }

        switch (resultType)
        {
            case ReproducibilityCriteriaResultType.CriteriaMet:
                return string.Format(format, testStageString, "ReproducabilityCriteria_Met");
            case ReproducibilityCriteriaResultType.Indeterminable:
                return string.Format(format, testStageString, "ReproducabilityCriteria_Undetermined");
            case ReproducibilityCriteriaResultType.CriteriaNotMet:
                return string.Format(format, testStageString, "ReproducabilityCriteria_NotMet");
            case ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed:
                return string.Format(format, testStageString, "ReproducabilityCriteria_NotMet");
            case ReproducibilityCriteriaResultType.IndeterminableRelaxed:
                return string.Format(format, testStageString, "ReproducabilityCriteria_Undetermined");
            default:
                return string.Format(format, testStageString, "ReproducabilityCriteria_Met");
        }
    }
}
