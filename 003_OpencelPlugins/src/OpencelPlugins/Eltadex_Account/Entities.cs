namespace OpencelPlugins.Eltadex_Account
{
    /// <summary>
    /// One custom field value from the billing service's JSON. Only one of the typed value members
    /// is expected to carry data for a given field, chosen by the field's type.
    /// </summary>
    public class Customfield
    {
        string em;
        int en;
        double eo;
        Entityreferencevalue4 ep;
        int eq;
        Mapvalue2 er;
        string es;
        Value2[] et;
        int eu;
        int ev;
        int ew;
        int ex;
        public string code
        {
            get
            {
                return this.em;
            }
            set
            {
                this.em = value;
            }
        }
        /// <summary>
        /// The date and period members are held as int, so a JSON date that arrives as a
        /// millisecond epoch would not fit and must be sent in a smaller form.
        /// </summary>
        public int dateValue
        {
            get
            {
                return this.en;
            }
            set
            {
                this.en = value;
            }
        }
        /// <summary>
        /// A double, so a fractional value keeps its decimal part.
        /// </summary>
        public double doubleValue
        {
            get
            {
                return this.eo;
            }
            set
            {
                this.eo = value;
            }
        }
        public Entityreferencevalue4 entityReferenceValue
        {
            get
            {
                return this.ep;
            }
            set
            {
                this.ep = value;
            }
        }
        public int longValue
        {
            get
            {
                return this.eq;
            }
            set
            {
                this.eq = value;
            }
        }
        /// <summary>
        /// Mapvalue2 declares no members, so any map content in the payload has nowhere to go and
        /// is dropped.
        /// </summary>
        public Mapvalue2 mapValue
        {
            get
            {
                return this.er;
            }
            set
            {
                this.er = value;
            }
        }
        public string stringValue
        {
            get
            {
                return this.es;
            }
            set
            {
                this.es = value;
            }
        }
        /// <summary>
        /// Holds a list of values for a multi-valued field; each entry has the same typed members
        /// as the single-value properties here.
        /// </summary>
        public Value2[] value
        {
            get
            {
                return this.et;
            }
            set
            {
                this.et = value;
            }
        }
        public int valueDate
        {
            get
            {
                return this.eu;
            }
            set
            {
                this.eu = value;
            }
        }
        public int valuePeriodEndDate
        {
            get
            {
                return this.ev;
            }
            set
            {
                this.ev = value;
            }
        }
        /// <summary>
        /// Rank used to choose between overlapping value periods; it is only meaningful together
        /// with the period start and end.
        /// </summary>
        public int valuePeriodPriority
        {
            get
            {
                return this.ew;
            }
            set
            {
                this.ew = value;
            }
        }
        public int valuePeriodStartDate
        {
            get
            {
                return this.ex;
            }
            set
            {
                this.ex = value;
            }
        }
    }
    /// <summary>
    /// Points at another billing-side record by class name and code rather than by a CRM id.
    /// </summary>
    public class Entityreferencevalue4
    {
        string ey;
        string ez;
        string fa;
        public string classname
        {
            get
            {
                return this.ey;
            }
            set
            {
                this.ey = value;
            }
        }
        public string classnameCode
        {
            get
            {
                return this.ez;
            }
            set
            {
                this.ez = value;
            }
        }
        public string code
        {
            get
            {
                return this.fa;
            }
            set
            {
                this.fa = value;
            }
        }
    }
    public class Mapvalue2
    {
    }
    /// <summary>
    /// One element of a list-valued custom field. It has no period members, so periods apply only
    /// to the field as a whole.
    /// </summary>
    public class Value2
    {
        int fb;
        double fc;
        Entityreferencevalue5 fd;
        int fe;
        string ff;
        public int dateValue
        {
            get
            {
                return this.fb;
            }
            set
            {
                this.fb = value;
            }
        }
        public double doubleValue
        {
            get
            {
                return this.fc;
            }
            set
            {
                this.fc = value;
            }
        }
        public Entityreferencevalue5 entityReferenceValue
        {
            get
            {
                return this.fd;
            }
            set
            {
                this.fd = value;
            }
        }
        public int longValue
        {
            get
            {
                return this.fe;
            }
            set
            {
                this.fe = value;
            }
        }
        public string stringValue
        {
            get
            {
                return this.ff;
            }
            set
            {
                this.ff = value;
            }
        }
    }
    /// <summary>
    /// Same shape as Entityreferencevalue4; kept as its own type for values nested inside a list.
    /// </summary>
    public class Entityreferencevalue5
    {
        string fg;
        string fh;
        string fi;
        public string classname
        {
            get
            {
                return this.fg;
            }
            set
            {
                this.fg = value;
            }
        }
        public string classnameCode
        {
            get
            {
                return this.fh;
            }
            set
            {
                this.fh = value;
            }
        }
        public string code
        {
            get
            {
                return this.fi;
            }
            set
            {
                this.fi = value;
            }
        }
    }
    /// <summary>
    /// Person name parts as sent by the billing service; any part may be absent.
    /// </summary>
    public class Name
    {
        string fj;
        string fk;
        string fl;
        public string firstName
        {
            get
            {
                return this.fj;
            }
            set
            {
                this.fj = value;
            }
        }
        public string lastName
        {
            get
            {
                return this.fk;
            }
            set
            {
                this.fk = value;
            }
        }
        public string title
        {
            get
            {
                return this.fl;
            }
            set
            {
                this.fl = value;
            }
        }
    }
}
