/*
 * Row shapes for the lookup tables read by ApiService; property names follow the column names in
 * its queries. The types ApiService inserts carry Dapper.Contrib's Table and Key attributes, so
 * InsertAsync knows the table and leaves the key for the database to generate.
 */
using Dapper.Contrib.Extensions;

namespace WebPortal.Types
{
    public class WeightUnits
    {
        public string Code { get; set; }
        public string Value { get; set; }
    }

    public class Race
    {
        public int idx { get; set; }
        public string code { get; set; }
    }

    public class XLabEthnicGroup
    {
        public int e_idx { get; set; }
        public string e_code { get; set; }
    }

    public class Relationship
    {
        public int idx { get; set; }
        public string Code { get; set; }
    }

    public class SysTest
    {
        public int idx { get; set; }
        public string code { get; set; }
    }

    public class Icd
    {
        public int idx { get; set; }
        public string code { get; set; }
    }

    [Table("billing_type")]
    public class BillingType
    {
        [Key]
        public int idx { get; set; }
        public string code { get; set; }
        public string desc { get; set; }
    }

    [Table("insurance_company")]
    public class InsuranceCompany
    {
        [Key]
        public int Idx { get; set; }
        public string CarrierCode { get; set; }
        public string name { get; set; }
    }

    [Table("medication")]
    public class Medication
    {
        [Key]
        public int Idx { get; set; }
        public string Name { get; set; }
    }
}
