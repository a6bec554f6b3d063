/*
 * Defines a tree of plain data holders for one account record, with Rootobject at the root
 * reaching the other types through its properties, for example address, bankCoordinates,
 * contactInformation, the two custom-field entries and the customFields array. Every property is a
 * pass-through get/set over its own private field, with no validation or side effects, so whatever
 * a caller assigns is stored as is. No constructors are declared, so a fresh object has null in
 * every string, nested object and array, 0 in every int and double, and false in its bool. The
 * custom-field types come in parallel families whose members match by name but whose types differ,
 * so one family's objects cannot be assigned to the other's properties.
 */
using Microsoft.Xrm.Sdk;

namespace OpencelPlugins.Eltadex_Account
{
    /// <summary>
    /// Root of the tree; nested objects are held by reference, so one Address or Bankcoordinates
    /// instance assigned to two roots is shared, and a change made through one root shows in the
    /// other.
    /// </summary>
    public class Rootobject
    {
        private string _access;
        /// <summary>
        /// The root keeps its own country string apart from address.country; nothing here keeps the
        /// two in step, so a reader must choose which one to trust.
        /// </summary>
        private Address _address;
        private string _baStatus;
        private Bankcoordinates _bankCoordinates;
        private string _billingCycle;
        private string _caStatus;
        /// <summary>
        /// cfMapToAdd and cfToAdd each hold one entry object, not an array; several values for an
        /// entry go in that entry's value array.
        /// </summary>
        private Cfmaptoadd _cfMapToAdd;
        private Cftoadd _cfToAdd;
        private string _code;
        private Contactinformation _contactInformation;
        private string _country;
        private string _creditCategory;
        private string _crmAccountType;
        private string _crmParentCode;
        private string _currency;
        private Customfields _customFields;
        private string _customerBrand;
        private string _customerCategory;
        /// <summary>
        /// Dates are kept as int, not DateTime; an unset date reads 0, which cannot be told apart
        /// from an explicit 0.
        /// </summary>
        private int _dateDunningLevel;
        private int _dateStatus;
        private string _description;
        private string _dunningLevel;
        /// <summary>
        /// Defaults to false, so an account that never had this set reads the same as one
        /// explicitly set to false.
        /// </summary>
        private bool _electronicBilling;
        /// <summary>
        /// The root email is separate from contactInformation.email; neither is copied into the
        /// other by this code.
        /// </summary>
        private string _email;
        private string _externalRef1;
        private string _externalRef2;
        private string _language;
        private int _mandateDate;
        private string _mandateIdentification;
        private Name _name;
        private int _nextInvoiceDate;
        private string _offerCode;
        private string _paymentMethod;
        private string _paymentTerms;
        private string _seller;
        private string _serviceCode;
        /// <summary>
        /// Nothing here requires terminationDate to be after subscriptionDate; both are plain ints
        /// with no check.
        /// </summary>
        private int _subscriptionDate;
        private int _terminationDate;
        private string _terminationReason;
        private string _uaStatus;
        /// <summary>
        /// Each property below only reads or writes the matching backing field above; a setter
        /// stores the given reference, so nested objects and arrays are not copied.
        /// </summary>
        public string access { get => _access; set => _access = value; }
        public Address address { get => _address; set => _address = value; }
        public string baStatus { get => _baStatus; set => _baStatus = value; }
        public Bankcoordinates bankCoordinates { get => _bankCoordinates; set => _bankCoordinates = value; }
        public string billingCycle { get => _billingCycle; set => _billingCycle = value; }
        public string caStatus { get => _caStatus; set => _caStatus = value; }
        public Cfmaptoadd cfMapToAdd { get => _cfMapToAdd; set => _cfMapToAdd = value; }
        public Cftoadd cfToAdd { get => _cfToAdd; set => _cfToAdd = value; }
        public string code { get => _code; set => _code = value; }
        public Contactinformation contactInformation { get => _contactInformation; set => _contactInformation = value; }
        public string country { get => _country; set => _country = value; }
        public string creditCategory { get => _creditCategory; set => _creditCategory = value; }
        public string crmAccountType { get => _crmAccountType; set => _crmAccountType = value; }
        public string crmParentCode { get => _crmParentCode; set => _crmParentCode = value; }
        public string currency { get => _currency; set => _currency = value; }
        public Customfields customFields { get => _customFields; set => _customFields = value; }
        public string customerBrand { get => _customerBrand; set => _customerBrand = value; }
        public string customerCategory { get => _customerCategory; set => _customerCategory = value; }
        public int dateDunningLevel { get => _dateDunningLevel; set => _dateDunningLevel = value; }
        public int dateStatus { get => _dateStatus; set => _dateStatus = value; }
        public string description { get => _description; set => _description = value; }
        public string dunningLevel { get => _dunningLevel; set => _dunningLevel = value; }
        public bool electronicBilling { get => _electronicBilling; set => _electronicBilling = value; }
        public string email { get => _email; set => _email = value; }
        public string externalRef1 { get => _externalRef1; set => _externalRef1 = value; }
        public string externalRef2 { get => _externalRef2; set => _externalRef2 = value; }
        public string language { get => _language; set => _language = value; }
        public int mandateDate { get => _mandateDate; set => _mandateDate = value; }
        public string mandateIdentification { get => _mandateIdentification; set => _mandateIdentification = value; }
        public Name name { get => _name; set => _name = value; }
        public int nextInvoiceDate { get => _nextInvoiceDate; set => _nextInvoiceDate = value; }
        public string offerCode { get => _offerCode; set => _offerCode = value; }
        public string paymentMethod { get => _paymentMethod; set => _paymentMethod = value; }
        public string paymentTerms { get => _paymentTerms; set => _paymentTerms = value; }
        public string seller { get => _seller; set => _seller = value; }
        public string serviceCode { get => _serviceCode; set => _serviceCode = value; }
        public int subscriptionDate { get => _subscriptionDate; set => _subscriptionDate = value; }
        public int terminationDate { get => _terminationDate; set => _terminationDate = value; }
        public string terminationReason { get => _terminationReason; set => _terminationReason = value; }
        public string uaStatus { get => _uaStatus; set => _uaStatus = value; }
    }

    /// <summary>
    /// Address lines one to three are independent strings; nothing joins or orders them, and any of
    /// them may be null.
    /// </summary>
    public class Address
    {
        private string _address1;
        private string _address2;
        private string _address3;
        private string _city;
        private string _country;
        private string _state;
        private string _zipCode;
        public string address1 { get => _address1; set => _address1 = value; }
        public string address2 { get => _address2; set => _address2 = value; }
        public string address3 { get => _address3; set => _address3 = value; }
        public string city { get => _city; set => _city = value; }
        public string country { get => _country; set => _country = value; }
        public string state { get => _state; set => _state = value; }
        public string zipCode { get => _zipCode; set => _zipCode = value; }
    }

    /// <summary>
    /// Bank identifiers are all strings, so values such as a code with leading zeros keep those
    /// zeros, and no format check on iban or bic is made here.
    /// </summary>
    public class Bankcoordinates
    {
        private string _accountNumber;
        private string _accountOwner;
        private string _bankCode;
        private string _bankId;
        private string _bankName;
        private string _bic;
        private string _branchCode;
        private string _iban;
        private string _ics;
        private string _issuerName;
        private string _issuerNumber;
        private string _key;
        public string accountNumber { get => _accountNumber; set => _accountNumber = value; }
        public string accountOwner { get => _accountOwner; set => _accountOwner = value; }
        public string bankCode { get => _bankCode; set => _bankCode = value; }
        public string bankId { get => _bankId; set => _bankId = value; }
        public string bankName { get => _bankName; set => _bankName = value; }
        public string bic { get => _bic; set => _bic = value; }
        public string branchCode { get => _branchCode; set => _branchCode = value; }
        public string iban { get => _iban; set => _iban = value; }
        public string ics { get => _ics; set => _ics = value; }
        public string issuerName { get => _issuerName; set => _issuerName = value; }
        public string issuerNumber { get => _issuerNumber; set => _issuerNumber = value; }
        public string key { get => _key; set => _key = value; }
    }

    /// <summary>
    /// One custom-field entry that can carry a value in several typed slots at once: date, double,
    /// int, string, entity reference, map and array. Nothing marks which slot is in use, so a zero
    /// or null slot may mean either unset or a real value.
    /// </summary>
    public class Cfmaptoadd
    {
        private string _code;
        private int _dateValue;
        /// <summary>
        /// doubleValue is a double, so a fraction such as 2.5 is kept.
        /// </summary>
        private double _doubleValue;
        private Entityreferencevalue _entityReferenceValue;
        /// <summary>
        /// Declared int, so it holds only -2,147,483,648 to 2,147,483,647.
        /// </summary>
        private int _longValue;
        private Mapvalue _mapValue;
        private string _stringValue;
        /// <summary>
        /// Null until set; null and an empty array are distinct states, and a reader iterating it
        /// must handle both.
        /// </summary>
        private Value[] _value;
        /// <summary>
        /// The period fields are independent ints; nothing checks that the start precedes the end,
        /// and no range is enforced on the priority.
        /// </summary>
        private int _valueDate;
        private int _valuePeriodEndDate;
        private int _valuePeriodPriority;
        private int _valuePeriodStartDate;
        public string code { get => _code; set => _code = value; }
        public int dateValue { get => _dateValue; set => _dateValue = value; }
        public double doubleValue { get => _doubleValue; set => _doubleValue = value; }
        public Entityreferencevalue entityReferenceValue { get => _entityReferenceValue; set => _entityReferenceValue = value; }
        public int longValue { get => _longValue; set => _longValue = value; }
        public Mapvalue mapValue { get => _mapValue; set => _mapValue = value; }
        public string stringValue { get => _stringValue; set => _stringValue = value; }
        public Value[] value { get => _value; set => _value = value; }
        public int valueDate { get => _valueDate; set => _valueDate = value; }
        public int valuePeriodEndDate { get => _valuePeriodEndDate; set => _valuePeriodEndDate = value; }
        public int valuePeriodPriority { get => _valuePeriodPriority; set => _valuePeriodPriority = value; }
        public int valuePeriodStartDate { get => _valuePeriodStartDate; set => _valuePeriodStartDate = value; }
    }

    /// <summary>
    /// Points at another record by its classname, classnameCode and code strings rather than
    /// holding that object. It has the same members as Entityreferencevalue1, 2 and 3, yet a value
    /// of one of these types cannot be assigned to a property typed as another.
    /// </summary>
    public class Entityreferencevalue
    {
        private string _classname;
        private string _classnameCode;
        private string _code;
        public string classname { get => _classname; set => _classname = value; }
        public string classnameCode { get => _classnameCode; set => _classnameCode = value; }
        public string code { get => _code; set => _code = value; }
    }

    /// <summary>
    /// Declares no members, so an instance carries no data at all.
    /// </summary>
    public class Mapvalue
    {
    }

    /// <summary>
    /// One element of a multi-valued custom field. The same rules apply: an unset value is 0,
    /// and doubleValue keeps fractions.
    /// </summary>
    public class Value
    {
        /// <summary>
        /// Value has no code or period fields. Those live only on the enclosing Cfmaptoadd, so an
        /// element relies on its parent entry for its identity.
        /// </summary>
        private int _dateValue;
        private double _doubleValue;
        /// <summary>
        /// Typed Entityreferencevalue1, not Entityreferencevalue, so copying the parent's
        /// entityReferenceValue into an element needs a member-by-member copy into a new object.
        /// </summary>
        private Entityreferencevalue1 _entityReferenceValue;
        private int _longValue;
        private string _stringValue;
        public int dateValue { get => _dateValue; set => _dateValue = value; }
        public double doubleValue { get => _doubleValue; set => _doubleValue = value; }
        public Entityreferencevalue1 entityReferenceValue { get => _entityReferenceValue; set => _entityReferenceValue = value; }
        public int longValue { get => _longValue; set => _longValue = value; }
        public string stringValue { get => _stringValue; set => _stringValue = value; }
    }

    /// <summary>
    /// In this file it is used only by Value.entityReferenceValue.
    /// </summary>
    public class Entityreferencevalue1
    {
        private string _classname;
        private string _classnameCode;
        private string _code;
        public string classname { get => _classname; set => _classname = value; }
        public string classnameCode { get => _classnameCode; set => _classnameCode = value; }
        public string code { get => _code; set => _code = value; }
    }

    /// <summary>
    /// Same members as Cfmaptoadd but built from Entityreferencevalue2, Mapvalue1 and Value1.
    /// Moving an entry between cfMapToAdd and cfToAdd therefore means copying each member and
    /// rebuilding every nested object.
    /// </summary>
    public class Cftoadd
    {
        private string _code;
        private int _dateValue;
        private double _doubleValue;
        private Entityreferencevalue2 _entityReferenceValue;
        private int _longValue;
        private Mapvalue1 _mapValue;
        private string _stringValue;
        /// <summary>
        /// Assigning an array here shares it. For example, changing element 0 of the array after
        /// the assignment also changes what this entry holds.
        /// </summary>
        private Value1[] _value;
        private int _valueDate;
        private int _valuePeriodEndDate;
        private int _valuePeriodPriority;
        private int _valuePeriodStartDate;
        public string code { get => _code; set => _code = value; }
        public int dateValue { get => _dateValue; set => _dateValue = value; }
        /// <summary>
        /// Keeps fractions, as Cfmaptoadd.doubleValue does.
        /// </summary>
        public double doubleValue { get => _doubleValue; set => _doubleValue = value; }
        public Entityreferencevalue2 entityReferenceValue { get => _entityReferenceValue; set => _entityReferenceValue = value; }
        /// <summary>
        /// As in Cfmaptoadd, an int, so it holds only the 32-bit signed range.
        /// </summary>
        public int longValue { get => _longValue; set => _longValue = value; }
        public Mapvalue1 mapValue { get => _mapValue; set => _mapValue = value; }
        public string stringValue { get => _stringValue; set => _stringValue = value; }
        public Value1[] value { get => _value; set => _value = value; }
        public int valueDate { get => _valueDate; set => _valueDate = value; }
        public int valuePeriodEndDate { get => _valuePeriodEndDate; set => _valuePeriodEndDate = value; }
        public int valuePeriodPriority { get => _valuePeriodPriority; set => _valuePeriodPriority = value; }
        public int valuePeriodStartDate { get => _valuePeriodStartDate; set => _valuePeriodStartDate = value; }
    }

    /// <summary>
    /// In this file it is used only by Cftoadd.entityReferenceValue.
    /// </summary>
    public class Entityreferencevalue2
    {
        private string _classname;
        private string _classnameCode;
        private string _code;
        public string classname { get => _classname; set => _classname = value; }
        public string classnameCode { get => _classnameCode; set => _classnameCode = value; }
        public string code { get => _code; set => _code = value; }
    }

    /// <summary>
    /// Has no members, like Mapvalue, but is a distinct type, so a Mapvalue cannot be stored in
    /// Cftoadd.mapValue.
    /// </summary>
    public class Mapvalue1
    {
    }

    /// <summary>
    /// Element type of Cftoadd.value. It has the same members and defaults as Value, but uses
    /// Entityreferencevalue3 for its reference.
    /// </summary>
    public class Value1
    {
        private int _dateValue;
        private double _doubleValue;
        private Entityreferencevalue3 _entityReferenceValue;
        private int _longValue;
        private string _stringValue;
        public int dateValue { get => _dateValue; set => _dateValue = value; }
        public double doubleValue { get => _doubleValue; set => _doubleValue = value; }
        public Entityreferencevalue3 entityReferenceValue { get => _entityReferenceValue; set => _entityReferenceValue = value; }
        public int longValue { get => _longValue; set => _longValue = value; }
        public string stringValue { get => _stringValue; set => _stringValue = value; }
    }

    /// <summary>
    /// In this file it is used only by Value1.entityReferenceValue.
    /// </summary>
    public class Entityreferencevalue3
    {
        private string _classname;
        private string _classnameCode;
        private string _code;
        public string classname { get => _classname; set => _classname = value; }
        public string classnameCode { get => _classnameCode; set => _classnameCode = value; }
        public string code { get => _code; set => _code = value; }
    }

    /// <summary>
    /// All four contact strings are optional and unchecked. Phone, mobile and fax are stored as
    /// text, so formatting such as spaces or a leading plus sign is kept exactly as given.
    /// </summary>
    public class Contactinformation
    {
        private string _email;
        private string _fax;
        private string _mobile;
        private string _phone;
        public string email { get => _email; set => _email = value; }
        public string fax { get => _fax; set => _fax = value; }
        public string mobile { get => _mobile; set => _mobile = value; }
        public string phone { get => _phone; set => _phone = value; }
    }

    /// <summary>
    /// Wraps a single array. A Customfields object whose customField is null and one holding an
    /// empty array are different states, and code iterating it must expect either.
    /// </summary>
    public class Customfields
    {
        private Customfield[] _customField;
        public Customfield[] customField { get => _customField; set => _customField = value; }
    }
}
