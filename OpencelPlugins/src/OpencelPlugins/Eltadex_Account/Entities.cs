/*
 * Plain data holders for a custom field record, its single and list values, references to other
 * records and a person's name. Every class keeps each value in a private field behind a get/set
 * property with no checks or conversion, so whatever is assigned, null included, is returned
 * unchanged. Customfield is the root: it owns an Entityreferencevalue4, a Mapvalue2 and an array
 * of Value2, and each Value2 can own an Entityreferencevalue5. Nothing is filled in on
 * construction, so a fresh object reads back null strings and references and zero numbers.
 */
namespace OpencelPlugins.Eltadex_Account
{
    /// <summary>
    /// Carries a code plus one slot per kind of value; nothing ties the slots together, so any mix
    /// of them may be set at once and a reader must pick the one it expects.
    /// </summary>
    public class Customfield
    {
        string _code;
        /// <summary>
        /// The int fields start at 0, so an unset date, number or period bound can't be told apart
        /// from an explicit 0.
        /// </summary>
        int _dateValue;
        double _doubleValue;
        /// <summary>
        /// Reference fields start as null, so a reader must check before reaching into
        /// entityReferenceValue, mapValue or value.
        /// </summary>
        Entityreferencevalue4 _entityReferenceValue;
        int _longValue;
        Mapvalue2 _mapValue;
        string _stringValue;
        Value2[] _value;
        int _valueDate;
        int _valuePeriodEndDate;
        int _valuePeriodPriority;
        int _valuePeriodStartDate;
        public string code
        {
            get
            {
                return this._code;
            }
            set
            {
                this._code = value;
            }
        }
        public int dateValue
        {
            get
            {
                return this._dateValue;
            }
            set
            {
                this._dateValue = value;
            }
        }
        /// <summary>
        /// A double, so a fractional value keeps its decimal part.
        /// </summary>
        public double doubleValue
        {
            get
            {
                return this._doubleValue;
            }
            set
            {
                this._doubleValue = value;
            }
        }
        public Entityreferencevalue4 entityReferenceValue
        {
            get
            {
                return this._entityReferenceValue;
            }
            set
            {
                this._entityReferenceValue = value;
            }
        }
        public int longValue
        {
            get
            {
                return this._longValue;
            }
            set
            {
                this._longValue = value;
            }
        }
        /// <summary>
        /// Mapvalue2 declares no members, so apart from being null or not, a mapValue carries no
        /// data.
        /// </summary>
        public Mapvalue2 mapValue
        {
            get
            {
                return this._mapValue;
            }
            set
            {
                this._mapValue = value;
            }
        }
        public string stringValue
        {
            get
            {
                return this._stringValue;
            }
            set
            {
                this._stringValue = value;
            }
        }
        /// <summary>
        /// The setter stores the array reference itself, so changes a caller later makes to its
        /// array show through value.
        /// </summary>
        public Value2[] value
        {
            get
            {
                return this._value;
            }
            set
            {
                this._value = value;
            }
        }
        /// <summary>
        /// valueDate and the three valuePeriod fields are independent ints; nothing checks that the
        /// start date comes before the end date or that priority lies in any range.
        /// </summary>
        public int valueDate
        {
            get
            {
                return this._valueDate;
            }
            set
            {
                this._valueDate = value;
            }
        }
        public int valuePeriodEndDate
        {
            get
            {
                return this._valuePeriodEndDate;
            }
            set
            {
                this._valuePeriodEndDate = value;
            }
        }
        public int valuePeriodPriority
        {
            get
            {
                return this._valuePeriodPriority;
            }
            set
            {
                this._valuePeriodPriority = value;
            }
        }
        public int valuePeriodStartDate
        {
            get
            {
                return this._valuePeriodStartDate;
            }
            set
            {
                this._valuePeriodStartDate = value;
            }
        }
    }
    /// <summary>
    /// Holds three strings, classname, classnameCode and code, stored exactly as given. It has the
    /// same shape as Entityreferencevalue5 but is a separate type, so one can't be assigned to the
    /// other without copying each property.
    /// </summary>
    public class Entityreferencevalue4
    {
        string _classname;
        string _classnameCode;
        string _code;
        public string classname
        {
            get
            {
                return this._classname;
            }
            set
            {
                this._classname = value;
            }
        }
        public string classnameCode
        {
            get
            {
                return this._classnameCode;
            }
            set
            {
                this._classnameCode = value;
            }
        }
        public string code
        {
            get
            {
                return this._code;
            }
            set
            {
                this._code = value;
            }
        }
    }
    /// <summary>
    /// Has no fields or properties, so an instance holds nothing beyond its own identity.
    /// </summary>
    public class Mapvalue2
    {
    }
    /// <summary>
    /// One element of Customfield.value, with the same scalar slots and reference as Customfield
    /// but no code, map, value date or period fields, so an element can't carry those.
    /// </summary>
    public class Value2
    {
        int _dateValue;
        double _doubleValue;
        Entityreferencevalue5 _entityReferenceValue;
        int _longValue;
        string _stringValue;
        public int dateValue
        {
            get
            {
                return this._dateValue;
            }
            set
            {
                this._dateValue = value;
            }
        }
        public double doubleValue
        {
            get
            {
                return this._doubleValue;
            }
            set
            {
                this._doubleValue = value;
            }
        }
        public Entityreferencevalue5 entityReferenceValue
        {
            get
            {
                return this._entityReferenceValue;
            }
            set
            {
                this._entityReferenceValue = value;
            }
        }
        public int longValue
        {
            get
            {
                return this._longValue;
            }
            set
            {
                this._longValue = value;
            }
        }
        public string stringValue
        {
            get
            {
                return this._stringValue;
            }
            set
            {
                this._stringValue = value;
            }
        }
    }
    /// <summary>
    /// Referenced here only by Value2.entityReferenceValue; field for field it matches
    /// Entityreferencevalue4.
    /// </summary>
    public class Entityreferencevalue5
    {
        string _classname;
        string _classnameCode;
        string _code;
        public string classname
        {
            get
            {
                return this._classname;
            }
            set
            {
                this._classname = value;
            }
        }
        public string classnameCode
        {
            get
            {
                return this._classnameCode;
            }
            set
            {
                this._classnameCode = value;
            }
        }
        public string code
        {
            get
            {
                return this._code;
            }
            set
            {
                this._code = value;
            }
        }
    }
    /// <summary>
    /// firstName, lastName and title are held separately with no combined form, so any full-name
    /// text has to be assembled by the caller.
    /// </summary>
    public class Name
    {
        string _firstName;
        string _lastName;
        string _title;
        public string firstName
        {
            get
            {
                return this._firstName;
            }
            set
            {
                this._firstName = value;
            }
        }
        public string lastName
        {
            get
            {
                return this._lastName;
            }
            set
            {
                this._lastName = value;
            }
        }
        public string title
        {
            get
            {
                return this._title;
            }
            set
            {
                this._title = value;
            }
        }
    }
}
