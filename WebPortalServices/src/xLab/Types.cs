/*
 * Plain data shapes whose property names follow xLab column names, so Dapper can fill them from
 * SELECT * queries and JSON can carry them. A PatientDtoType nests one visit, which holds one
 * insurance record and one sample with its medications and orders. Numeric fields such as pt_race
 * or vins_pinsurance are xLab row ids, while the string codes are what the portal matches against
 * its own tables.
 */
using System.Collections.Generic;

namespace xLab.Types
{
    // Records of the xLab lab system, as read from its database

    public class PatientDtoType
    {
        public string pt_mrn { get; set; }
        public string pt_lname { get; set; }
        public string pt_fname { get; set; }
        public int pt_race { get; set; }
        public int pt_ethnic { get; set; }
        public int? pt_primaryphysician { get; set; }
        public VisitDtoType visit { get; set; }
    }

    public class VisitDtoType
    {
        public string v_rn { get; set; }
        public string bt_code { get; set; }
        public string bt_desc { get; set; }
        public VisitInsuranceDtoType VisitInsurance { get; set; }
        public SampleDtoType sample { get; set; }
    }

    public class VisitInsuranceDtoType
    {
        public int? vins_pinsurance { get; set; }
        public int? vins_sinsurance { get; set; }
        public string primarycarrier { get; set; }
        public string secondarycarrier { get; set; }
        /// <summary>
        /// Id of a client relationship row, turned into its code by the caller's lookup.
        /// </summary>
        public int vins_relationship { get; set; }
    }

    public class SampleDtoType
    {
        public string s_rn { get; set; }
        public string doc_code { get; set; }
        /// <summary>
        /// Row id of the ordering doctor in xLab; doc_code carries that doctor's code.
        /// </summary>
        public int? s_orderphysician { get; set; }
        /// <summary>
        /// May begin with the client id, which MapOrder strips before looking the user up.
        /// </summary>
        public string orderedby { get; set; }
        public int? s_byordered { get; set; }
        public string collectedBy { get; set; }
        public int? s_bycollected { get; set; }
        public List<SampleMedicationDtoType> medications { get; set; }
        public List<SampleOrderDtoType> orders { get; set; }
    }

    public class SampleMedicationDtoType
    {
        public string pmed_name { get; set; }
        public int? sd_hrs { get; set; }
    }

    public class SampleOrderDtoType
    {
        public string test_code { get; set; }
        public string icd_code { get; set; }
    }

    public class PhysicianDtoType
    {
        public string doc_code { get; set; }
        public string doc_upin { get; set; }
        public string doc_lname { get; set; }
        public string doc_fname { get; set; }
        public string doc_middlename { get; set; }
        public string doc_password { get; set; }
    }

    public class UserDtoType
    {
        public string ucode { get; set; }
        public string UFname { get; set; }
        public string ULname { get; set; }
        public string ULogin { get; set; }
        public string UPassword { get; set; }
    }

    public class InsuranceCompanyDtoType
    {
        public string ins_code { get; set; }
        public string ins_name { get; set; }
    }

    /// <summary>
    /// Host and port of one xLab data server row.
    /// </summary>
    public class xDataServerDto
    {
        public string xds_ip { get; set; }
        public int xds_port { get; set; }
    }
}
