/*
 * Integration tests of ApiService against live client and xLab databases. Every code a test
 * inserts ends in its tag, so runs do not collide with rows left by earlier runs, and lookups by
 * code find only this run's rows. The static helpers open a connection, run one statement, read
 * one scalar and dispose the connection. Assertions read the saved rows back to check that each
 * child is linked to its parent's Idx.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using MySqlConnector;
using WebPortal.Services;
using WebPortal.Types;
using xLab.Types;
using Xunit;

// Runs against the MariaDB databases that WebPortalServices/sql/setup.sh loads
public class ApiServiceTests
{
    /// <summary>
    /// Every client-side call and check in these tests goes to this client's database.
    /// </summary>
    const string ClientId = "demo";
    static readonly ApiDb db = new ApiDb();
    readonly ApiService api = new ApiService(db);
    /// <summary>
    /// First eight hex digits of a GUID, new for each test because xUnit creates a fresh instance
    /// per test.
    /// </summary>
    readonly string tag = Guid.NewGuid().ToString("N").Substring(0, 8);

    static T Scalar<T>(MySqlConnection connection, string sql, object param = null)
    {
        // The connection is disposed after one statement, so every call needs a fresh connection
        // from db.
        using (connection)
            return connection.ExecuteScalar<T>(sql, param);
    }

    /// <summary>
    /// LAST_INSERT_ID is read on the same connection as the INSERT, so it is the id of the row just
    /// added.
    /// </summary>
    static int Insert(MySqlConnection connection, string sql, object param = null) => Scalar<int>(connection, sql + "; SELECT LAST_INSERT_ID();", param);

    static T Client<T>(string sql, object param = null) => Scalar<T>(db.Client(ClientId), sql, param);

    /// <summary>
    /// An unsaved visit with an empty Visitid and one sample holding one medication and one order,
    /// all with status "New".
    /// </summary>
    Visit NewVisit()
    {
        var visit = new Visit { Visitid = "" };
        visit.Samples.Add(new Sample { Sampleid = "S" + tag });
        visit.Samples[0].Medications.Add(new SampleMedication { med_idx = 7 });
        visit.Samples[0].Orders.Add(new SampleOrder { test_idx = 3 });
        return visit;
    }

    [Fact]
    public async Task New_visit_is_saved_with_a_claimed_number_insurance_sample_medications_and_orders()
    {
        var visit = NewVisit();
        var sample = visit.Samples[0];

        Assert.Empty((await api.InsertOrUpdateVisit(ClientId, visit)).Data.Values);

        // Passing the record as the parameter object lets Dapper bind @Idx and @visit_rn from its
        // properties, and Visitid <> '' means an empty number would not match.
        Assert.Equal(visit.Visitid, Client<string>("SELECT Visitid FROM visit WHERE Idx = @Idx AND Visitid <> ''", visit));
        Assert.Equal(visit.Idx, Client<int>("SELECT visit FROM visit_insurance WHERE Idx = @Idx", visit.VisitInsurance));
        Assert.Equal(visit.Idx, Client<int>("SELECT Visit_id FROM sample WHERE Idx = @Idx AND visit_rn = @visit_rn", sample));
        Assert.Equal(sample.Idx, Client<int>("SELECT sample FROM sample_medication WHERE Idx = @Idx", sample.Medications[0]));
        Assert.Equal(sample.Idx, Client<int>("SELECT sample FROM sample_order WHERE Idx = @Idx", sample.Orders[0]));
    }

    [Fact]
    public async Task Dirty_visit_updates_its_rows_and_a_gone_row_gives_error_code_4()
    {
        var visit = NewVisit();
        await api.InsertOrUpdateVisit(ClientId, visit);
        visit.BillingCode = 42;
        visit.Samples[0].Medications[0].recordstatus = "Delete";
        // Marked Dirty so the second save updates the visit row with the new BillingCode.
        visit.recordstatus = "Dirty";

        Assert.Empty((await api.InsertOrUpdateVisit(ClientId, visit)).Data.Values);
        Assert.Equal(42, Client<int>("SELECT BillingCode FROM visit WHERE Idx = @Idx", visit));
        // A count of 0 shows the Delete status removed the medication row.
        Assert.Equal(0, Client<int>("SELECT COUNT(*) FROM sample_medication WHERE Idx = @Idx", visit.Samples[0].Medications[0]));

        // No row has Idx -1, so the update finds nothing and the save reports one error with the
        // update code 4 from SaveError.
        visit.Idx = -1;
        visit.recordstatus = "Dirty";
        Assert.Equal(4, Assert.Single((await api.InsertOrUpdateVisit(ClientId, visit)).Data.Values).ErrorCode);
    }

    [Fact]
    public async Task Weight_units_come_from_the_client_database()
    {
        // Codes are sorted before comparing, so the order the rows come back in does not matter.
        Assert.Equal(new[] { "kg", "lb" }, (await api.GetWeightUnits(ClientId)).Select(u => u.Code).OrderBy(c => c));
    }

    [Fact]
    public async Task Wpds_base_url_comes_from_the_WPDS_API_server_row()
    {
        // With no WPDS-API row the base URL is empty.
        Assert.Equal("", await api.GetWpdsBaseUrl());
        Insert(db.xLab, "INSERT INTO xdataserver VALUES ('WPDS-API', 'localhost', 8443)");
        try
        {
            Assert.Equal("https://localhost:8443/api/wpds/", await api.GetWpdsBaseUrl());
        }
        finally
        {
            // Removes every xdataserver row even when an assertion failed, so the empty-table
            // check holds on the next run.
            Scalar<int>(db.xLab, "DELETE FROM xdataserver");
        }
    }

    [Fact]
    public async Task Wpds_token_is_stored()
    {
        var token = await api.GenerateWpdsAuthToken(ClientId);

        // Exactly one stored row must carry the returned token.
        Assert.Equal(1, Client<int>("SELECT COUNT(*) FROM wpds_tokens WHERE token = @token", new { token }));
    }

    [Fact]
    public async Task Xlab_patient_is_mapped_adding_what_the_client_lacks()
    {
        // The code doubles as the xLab password, and each insert's id becomes s_byordered or
        // s_bycollected.
        const string addUser = "INSERT INTO users (ucode, UFname, ULname, UPassword) VALUES (@code, @first, @last, @code)";
        var xSample = new SampleDtoType
        {
            doc_code = "D" + tag,
            s_orderphysician = Insert(db.xLab, "INSERT INTO doctor (doc_code, doc_upin, doc_fname, doc_lname) VALUES (@code, @code, 'Greg', 'House')", new { code = "D" + tag }),
            orderedby = ClientId + "O" + tag,
            s_byordered = Insert(db.xLab, addUser, new { code = "O" + tag, first = "Olga", last = "Orr" }),
            collectedBy = "C" + tag,
            s_bycollected = Insert(db.xLab, addUser, new { code = "C" + tag, first = "Carl", last = "Cole" }),
            medications = new List<SampleMedicationDtoType> { new SampleMedicationDtoType { pmed_name = "M" + tag } },
            orders = new List<SampleOrderDtoType> { new SampleOrderDtoType { test_code = "T" + tag, icd_code = "I" + tag } }
        };
        const string addIns = "INSERT INTO insurance (ins_code) VALUES (@code)";
        var xIns = new VisitInsuranceDtoType
        {
            vins_pinsurance = Insert(db.xLab, addIns, new { code = "P" + tag }), primarycarrier = "P" + tag,
            vins_sinsurance = Insert(db.xLab, addIns, new { code = "S" + tag }), secondarycarrier = "S" + tag,
            vins_relationship = Insert(db.Client(ClientId), "INSERT INTO relationship (Code) VALUES ('SELF')")
        };
        // The test and icd exist in the client, so the xLab order maps to one SampleOrder with
        // these ids.
        var testId = Insert(db.Client(ClientId), "INSERT INTO test (code) VALUES (@code)", new { code = "T" + tag });
        var icdId = Insert(db.Client(ClientId), "INSERT INTO icd (code) VALUES (@code)", new { code = "I" + tag });
        var xLabPatient = new PatientDtoType { pt_mrn = "MRN" + tag, visit = new VisitDtoType { bt_code = "B" + tag, VisitInsurance = xIns, sample = xSample } };
        var mpObj = new MasterPatientObject();

        Assert.True(await api.MapXlabToMaster(mpObj, xLabPatient, ClientId));

        var visit = mpObj.Patient.Visits[0];
        var sample = visit.Samples[0];
        const string userName = "SELECT CONCAT(firstName, ' ', lastName) FROM users WHERE ";
        Assert.Equal("MRN" + tag, mpObj.Patient.mrn);
        // None of the billing type, insurance companies, physician, users or medication existed in
        // the client before mapping, so each assertion finds a row the mapping added.
        Assert.Equal(visit.BillingCode, Client<int>("SELECT idx FROM billing_type WHERE code = @code", new { code = "B" + tag }));
        Assert.Equal("SELF", visit.VisitInsurance.relationship);
        Assert.Equal(visit.VisitInsurance.pinsid, Client<int>("SELECT Idx FROM insurance_company WHERE CarrierCode = @code", new { code = "P" + tag }));
        Assert.Equal(visit.VisitInsurance.sinsid, Client<int>("SELECT Idx FROM insurance_company WHERE CarrierCode = @code", new { code = "S" + tag }));
        Assert.Equal(sample.Ordering_provider, Client<int>("SELECT id FROM physician WHERE code = @code", new { code = "D" + tag }));
        // Adding the physician also adds a client user with the doctor's code and name.
        Assert.Equal("Greg House", Client<string>(userName + "code = @code", new { code = "D" + tag }));
        // A physician with no xLab password gets none that the code gives away
        var hash = Client<string>("SELECT password FROM users WHERE code = @code", new { code = "D" + tag }).Split('.');
        // Recomputes PBKDF2 with SHA-256, 100000 iterations and a 32-byte key over the code
        // wrapped in # and expects no match with the stored key.
        Assert.NotEqual(hash[2], Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2($"#D{tag}#", Convert.FromBase64String(hash[1]), 100000, HashAlgorithmName.SHA256, 32)));
        Assert.Equal("Olga Orr", Client<string>(userName + "id = @Orderedby", sample));
        Assert.Equal("Carl Cole", Client<string>(userName + "id = @Collectedby", sample));
        Assert.Equal(sample.Medications.Single().med_idx, Client<int>("SELECT Idx FROM medication WHERE Name = @code", new { code = "M" + tag }));
        var order = Assert.Single(sample.Orders);
        // The order carries the client test and icd ids added above, and its orderedby is the
        // sample's Orderedby user.
        Assert.Equal((testId, icdId, sample.Orderedby), (order.test_idx, order.icd_idx, order.orderedby));

        // A later mapping marks what xLab no longer has for deletion, and finds the physician by upin
        var physician = sample.Ordering_provider;
        // Only rows that are not "New" are marked for deletion, so both are first made Existing as
        // if already saved.
        sample.Medications[0].recordstatus = order.recordstatus = "Existing";
        xSample.medications.Clear();
        xSample.orders.Clear();
        // Only doc_code changes, so the next mapping can reach the same physician through the
        // unchanged upin alone.
        xSample.doc_code = "X" + tag;
        await api.MapXlabToMaster(mpObj, xLabPatient, ClientId);
        Assert.Equal(physician, sample.Ordering_provider);
        Assert.Equal(new[] { "Delete", "Delete" }, new[] { sample.Medications[0].recordstatus, order.recordstatus });
    }
}
