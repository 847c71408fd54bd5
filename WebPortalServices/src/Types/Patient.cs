/*
 * The portal's patient record, nested as a patient holding visits that hold samples with
 * medications and orders. Each saved record has a recordstatus defaulting to "New", which
 * ApiService reads to choose insert, update or delete. That status and the child records are
 * marked Computed, so Dapper.Contrib never writes them as columns.
 */
using System.Collections.Generic;
using Dapper.Contrib.Extensions;

namespace WebPortal.Types
{
    public class MasterPatientObject
    {
        /// <summary>
        /// Created up front so a mapper can fill it without constructing the Patient first.
        /// </summary>
        public Patient Patient { get; set; } = new Patient();
    }

    public class Patient
    {
        public string mrn { get; set; }
        public string lastName { get; set; }
        public string firstName { get; set; }
        public string race { get; set; }
        public string ethnicity { get; set; }
        public string recordstatus { get; set; } = "New";
        public List<Visit> Visits { get; set; } = new List<Visit>();
    }

    [Table("visit")]
    public class Visit
    {
        [Key]
        public int Idx { get; set; }
        public string Visitid { get; set; }
        public int? Patientid { get; set; }
        public string Patient_mrn { get; set; }
        public int BillingCode { get; set; }
        [Computed]
        public string recordstatus { get; set; } = "New";
        [Computed]
        public VisitInsurance VisitInsurance { get; set; } = new VisitInsurance();
        [Computed]
        public List<Sample> Samples { get; set; } = new List<Sample>();
    }

    [Table("visit_insurance")]
    public class VisitInsurance
    {
        [Key]
        public int Idx { get; set; }
        /// <summary>
        /// Idx of the visit row this insurance belongs to.
        /// </summary>
        public int visit { get; set; }
        public int? pinsid { get; set; }
        public int? sinsid { get; set; }
        public string relationship { get; set; }
        [Computed]
        public string recordstatus { get; set; } = "New";
    }

    [Table("sample")]
    public class Sample
    {
        [Key]
        public int Idx { get; set; }
        public string Sampleid { get; set; }
        public int? Patient_id { get; set; }
        public string patient_mrn { get; set; }
        /// <summary>
        /// Visit_id and visit_rn tie the sample to its visit by row Idx and by visit number.
        /// </summary>
        public int Visit_id { get; set; }
        public string visit_rn { get; set; }
        public int? Ordering_provider { get; set; }
        public int? Orderedby { get; set; }
        public int? Collectedby { get; set; }
        [Computed]
        public string recordstatus { get; set; } = "New";
        [Computed]
        public List<SampleMedication> Medications { get; set; } = new List<SampleMedication>();
        [Computed]
        public List<SampleOrder> Orders { get; set; } = new List<SampleOrder>();
    }

    [Table("sample_medication")]
    public class SampleMedication
    {
        [Key]
        public int Idx { get; set; }
        /// <summary>
        /// Idx of the owning sample, which ApiService sets from the sample before each save.
        /// </summary>
        public int sample { get; set; }
        public int med_idx { get; set; }
        public int? hrs { get; set; }
        public string name { get; set; }
        [Computed]
        public string recordstatus { get; set; } = "New";
    }

    [Table("sample_order")]
    public class SampleOrder
    {
        [Key]
        public int Idx { get; set; }
        public int sample { get; set; }
        public int test_idx { get; set; }
        public int? icd_idx { get; set; }
        public int? orderedby { get; set; }
        [Computed]
        public string recordstatus { get; set; } = "New";
    }
}
