/*
 * Holds the body of a rejected report request and turns it into one readable message.
 * Newtonsoft.Json fills Error400, its Error list and each Params, then ToString joins the field
 * errors.
 */
using System;
using System.Collections.Generic;

namespace CaldeMex.PFT.Errors
{
    public class Error400
    {
        public string message { get; set; }
        public List<Error> errors {get;set;}

        public override string ToString()
        {
            // Builds one line per error as "field : message\n". For example, field Age with
            // message "must be number" gives "Age : must be number"; an error whose field is blank
            // adds nothing.
            string result = string.Empty;
            foreach(Error er in errors)
            {
                result += (string.IsNullOrWhiteSpace(er.field) ? "" : er.field + " : " +er.message + "\n");
            }
            return result;
        }
    }
    public class Params
    {
        public string type { get; set; }
        public string pattern { get; set; }
        public Object passingSchemas { get; set; }

    }
    public class Error
    {
        public string field { get; set; }
        /// <summary>
        /// The JSON key is params, a C# keyword, so the property takes another name and is mapped
        /// by attribute.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("params")]
        public Params errorParams { get; set; }

        public string message { get; set; }
    }

    
}
