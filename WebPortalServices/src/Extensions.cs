/*
 * Extension helpers for moving xLab records into the portal's types. IsEmptyOrAutoRn decides
 * whether a record number should be replaced by a claimed one. The ToWebPortalType overloads copy
 * only the fields each portal record takes from xLab into an existing object, and resolve numeric
 * race, ethnic group and relationship ids through lookup functions the caller supplies.
 */
using System;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Service.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// True when the record number is empty or the placeholder that asks for the next automatic number.
        /// </summary>
        public static bool IsEmptyOrAutoRn(this string rn_)
        {
            // Null, "", "  " and "auto" in any case or with surrounding spaces give true; "V100"
            // gives false.
            return string.IsNullOrWhiteSpace(rn_) || string.Equals(rn_.Trim(), "AUTO", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fields not set here, such as recordstatus and Visits, keep their values; what a lookup
        /// returns for an unknown id is up to that function.
        /// </summary>
        public static void ToWebPortalType(this PatientDtoType xPatient_, Patient patient_, Func<int, string> race_, Func<int, string> ethnicGroup_)
        {
            patient_.mrn = xPatient_.pt_mrn;
            patient_.lastName = xPatient_.pt_lname;
            patient_.firstName = xPatient_.pt_fname;
            patient_.race = race_(xPatient_.pt_race);
            patient_.ethnicity = ethnicGroup_(xPatient_.pt_ethnic);
        }

        public static void ToWebPortalType(this VisitDtoType xVisit_, Visit visit_)
        {
            visit_.Visitid = xVisit_.v_rn;
        }

        public static void ToWebPortalType(this VisitInsuranceDtoType xIns_, VisitInsurance ins_, Func<int, string> relationship_)
        {
            ins_.relationship = relationship_(xIns_.vins_relationship);
        }

        public static void ToWebPortalType(this SampleDtoType xSample_, Sample sample_)
        {
            sample_.Sampleid = xSample_.s_rn;
        }

        /// <summary>
        /// The returned InsuranceCompany has Idx 0 until it is inserted.
        /// </summary>
        public static InsuranceCompany ToWebPortalType(this InsuranceCompanyDtoType xIns_)
        {
            return new InsuranceCompany { CarrierCode = xIns_.ins_code, name = xIns_.ins_name };
        }
    }
}
