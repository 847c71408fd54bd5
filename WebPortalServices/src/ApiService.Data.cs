/*
 * Saves the portal's visit insurance, samples, sample medications and sample orders to a client's
 * MySQL database, and reads the client and xLab lookup tables they refer to. Each record's
 * recordstatus string picks the action. "New" rows are inserted and get their generated Idx back,
 * "Dirty" rows are updated and "Delete" children are removed. A successful save turns "New" into
 * "Existing", so a repeat call does not insert again. Writes that must succeed together run inside
 * apidb.ClientTransaction, whose non-null result is reported as a SaveUpdateError rather than
 * thrown. MapOrder brings a sample's orders in line with an xLab sample before such a save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using MySqlConnector;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Source of the client and xLab connections; the helpers in this file dispose each
        /// connection they take from it.
        /// </summary>
        readonly ApiDb apidb;

        public ApiService(ApiDb apidb_)
        {
            apidb = apidb_;
        }

        // Claims the next visit number from the xLab database
        string ClaimNextVrn()
        {
            // LAST_INSERT_ID(expr) keeps the incremented value for this connection, so the
            // following SELECT returns the number this UPDATE wrote even when other callers bump
            // the counter at the same time; with next_vrn at 100 the row becomes 101 and "101" is
            // returned.
            using (var xlab = apidb.xLab)
            {
                return xlab.ExecuteScalar<long>("UPDATE vrn_counter SET next_vrn = LAST_INSERT_ID(next_vrn + 1); SELECT LAST_INSERT_ID();").ToString();
            }
        }

        /// <summary>
        /// Error code 3 marks a failed insert and 4 a failed update, and FieldName stays empty;
        /// SaveError(false, "Sample") gives code 4 with "Failed to Update Sample".
        /// </summary>
        static SaveUpdateError SaveError(bool isNew_, string record_)
        {
            return new SaveUpdateError { ErrorCode = isNew_ ? 3 : 4, FieldName = "", ErrorText = (isNew_ ? "Failed to Insert " : "Failed to Update ") + record_ };
        }

        // "New" inserts the visit insurance, "Dirty" updates it
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisitInsurance(string clientId_, VisitInsurance visitInsurance_)
        {
            var resp = new InsertOrUpdateResp();
            var isNew = visitInsurance_.recordstatus == "New";
            // Any other status, such as "Existing", needs no write, so a response with no errors
            // comes back without opening a transaction.
            if (!isNew && visitInsurance_.recordstatus != "Dirty")
                return new ApiResponse<InsertOrUpdateResp>(resp);

            var ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
            {
                // A failed update returns false rather than throwing, so it is turned into an
                // exception and the save is reported as failed below.
                if (isNew)
                    visitInsurance_.Idx = await db.InsertAsync(visitInsurance_, txn);
                else if (!await db.UpdateAsync(visitInsurance_, txn))
                    throw new InvalidOperationException("Visit Insurance not found");
            });

            // On failure recordstatus is left unchanged so the same call can be retried; on
            // success it becomes "Existing" and a second call does nothing.
            if (ex != null)
                resp.Values.Add(SaveError(isNew, "Visit Insurance"));
            else
                visitInsurance_.recordstatus = "Existing";

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        // Saves the sample ("New" inserted, "Dirty" updated) with its medications and orders ("New" inserted, "Delete" deleted)
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateSample(string clientId_, Sample sample_)
        {
            var resp = new InsertOrUpdateResp();
            // Unlike the visit insurance, a sample whose status is neither New nor Dirty still
            // runs the transaction, so its children are saved.
            var isNew = sample_.recordstatus == "New";

            var ex = await apidb.ClientTransaction(clientId_, async (db, txn, ct) =>
            {
                // The sample is written first so that its Idx, new or existing, is known before
                // the children are linked to it.
                if (isNew)
                    sample_.Idx = await db.InsertAsync(sample_, txn);
                else if (sample_.recordstatus == "Dirty" && !await db.UpdateAsync(sample_, txn))
                    throw new InvalidOperationException("Sample not found");

                // Every child is relinked to the sample's Idx whatever its status; "Existing"
                // children are neither rewritten nor deleted.
                foreach (var m in sample_.Medications)
                {
                    m.sample = sample_.Idx;
                    if (m.recordstatus == "New")
                        m.Idx = await db.InsertAsync(m, txn);
                    else if (m.recordstatus == "Delete")
                        await db.ExecuteAsync("DELETE FROM sample_medication WHERE Idx = @Idx", new { m.Idx }, txn);
                }

                // Orders follow the same rules as medications, inside the same transaction.
                foreach (var o in sample_.Orders)
                {
                    o.sample = sample_.Idx;
                    if (o.recordstatus == "New")
                        o.Idx = await db.InsertAsync(o, txn);
                    else if (o.recordstatus == "Delete")
                        await db.ExecuteAsync("DELETE FROM sample_order WHERE Idx = @Idx", new { o.Idx }, txn);
                }
            });

            // A failure leaves every recordstatus as it was, so the whole save can be retried.
            if (ex != null)
            {
                resp.Values.Add(SaveError(isNew, "Sample"));
                return new ApiResponse<InsertOrUpdateResp>(resp);
            }

            sample_.recordstatus = "Existing";
            // Only "New" children are promoted; "Delete" ones stay in the lists with that status.
            sample_.Medications.FindAll(m => m.recordstatus == "New").ForEach(m => m.recordstatus = "Existing");
            sample_.Orders.FindAll(o => o.recordstatus == "New").ForEach(o => o.recordstatus = "Existing");

            return new ApiResponse<InsertOrUpdateResp>(resp);
        }

        /// <summary>
        /// Brings the orders of the first sample of the first visit in line with the xLab sample's
        /// orders, so both must exist and xSample.orders must not be null. Test codes are matched
        /// exactly against sysTests. The work is synchronous, so a completed task of true is
        /// returned.
        /// </summary>
        public Task<bool> MapOrder(List<SysTest> sysTests, List<Icd> sysIcds, List<UserViewModel> sysUsers, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var sample = MpObj.Patient.Visits[0].Samples[0];
            var xSample = xLabPatient.visit.sample;
            var userCode = xSample.orderedby ?? "";
            // Strips a leading client id from the xLab user code: with clientId "demo", "demoO12"
            // becomes "O12", while "demo" alone is kept because it is not longer than the prefix.
            if (userCode.Length > clientId.Length && userCode.StartsWith(clientId))
                userCode = userCode.Substring(clientId.Length);
            // User codes match ignoring case; no match leaves orderedby null on the orders added
            // below.
            var orderedby = sysUsers.FirstOrDefault(u => string.Compare(u.code, userCode, StringComparison.OrdinalIgnoreCase) == 0)?.id;

            // Update / Create Orders of the tests the client has
            foreach (var itm in xSample.orders)
            {
                var test = sysTests.FirstOrDefault(t => t.code == itm.test_code);
                // Test codes the client does not have are skipped, and a test already ordered on
                // the sample is not added twice.
                if (test == null || sample.Orders.Exists(o => o.test_idx == test.idx))
                    continue;

                // New orders keep their default "New" status, and an unknown icd_code leaves
                // icd_idx null.
                sample.Orders.Add(new SampleOrder
                {
                    test_idx = test.idx,
                    icd_idx = sysIcds.FirstOrDefault(i => i.code == itm.icd_code)?.idx,
                    orderedby = orderedby
                });
            }

            // Find removed orders
            foreach (var itm in sample.Orders)
            {
                // Orders just added are skipped; any other order whose test code xLab no longer
                // lists is marked "Delete" for the next save.
                if (itm.recordstatus == "New")
                    continue;

                var code = sysTests.FirstOrDefault(t => t.idx == itm.test_idx)?.code;
                if (!xSample.orders.Exists(o => o.test_code == code))
                    itm.recordstatus = "Delete";
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Takes ownership of db_ and disposes it after the rows are read, so a caller must pass a
        /// connection it will not use again.
        /// </summary>
        static async Task<List<T>> QueryList<T>(MySqlConnection db_, string sql_, object param_ = null)
        {
            using (db_)
            {
                return (await db_.QueryAsync<T>(sql_, param_)).ToList();
            }
        }

        /// <summary>
        /// Each lookup getter asks apidb for its own client connection, which QueryList closes; the
        /// selected columns match the property names of the types they fill.
        /// </summary>
        public Task<List<SysTest>> GetSysTests(string clientId_) => QueryList<SysTest>(apidb.Client(clientId_), "SELECT idx, code FROM test");
        public Task<List<Icd>> GetIcds(string clientId_) => QueryList<Icd>(apidb.Client(clientId_), "SELECT idx, code FROM icd");
        public Task<List<BillingType>> GetBillingTypes(string clientId_) => QueryList<BillingType>(apidb.Client(clientId_), "SELECT idx, code, `desc` FROM billing_type");
        public Task<List<Medication>> GetMedications(string clientId_) => QueryList<Medication>(apidb.Client(clientId_), "SELECT Idx, Name FROM medication");
        public Task<List<InsuranceCompany>> GetInsuranceCompanies(string clientId_) => QueryList<InsuranceCompany>(apidb.Client(clientId_), "SELECT Idx, CarrierCode, name FROM insurance_company");
        public Task<List<Race>> GetRaces(string clientId_) => QueryList<Race>(apidb.Client(clientId_), "SELECT idx, code FROM race");
        public Task<List<Relationship>> GetRelationships(string clientId_) => QueryList<Relationship>(apidb.Client(clientId_), "SELECT idx, Code FROM relationship");
        Task<List<PhysicianViewModel>> GetPhysiciansInternal(string clientId_) => QueryList<PhysicianViewModel>(apidb.Client(clientId_), "SELECT id, code, upin FROM physician");
        Task<List<UserViewModel>> GetUsersInternal(string clientId_) => QueryList<UserViewModel>(apidb.Client(clientId_), "SELECT id, code FROM users");

        /// <summary>
        /// The xLab reads filter by an id column through a parameter and return an empty list when
        /// no row matches.
        /// </summary>
        public Task<List<XLabEthnicGroup>> GetXLabEthnicGroups() => QueryList<XLabEthnicGroup>(apidb.xLab, "SELECT e_idx, e_code FROM ethnic_group");
        Task<List<InsuranceCompanyDtoType>> xLab_InsuranceCompany(int id_) => QueryList<InsuranceCompanyDtoType>(apidb.xLab, "SELECT * FROM insurance WHERE ins_idx = @id_", new { id_ });
        Task<List<PhysicianDtoType>> xLab_PhysicianAsync(int id_) => QueryList<PhysicianDtoType>(apidb.xLab, "SELECT * FROM doctor WHERE doc_idx = @id_", new { id_ });
        Task<List<UserDtoType>> xLab_UserAsync(int id_) => QueryList<UserDtoType>(apidb.xLab, "SELECT * FROM users WHERE uid = @id_", new { id_ });

        /// <summary>
        /// Inserts record_ through Dapper.Contrib on its own connection, outside any transaction,
        /// and returns the generated key of the new row.
        /// </summary>
        async Task<int> InsertRecord<T>(string clientId_, T record_)
        {
            using (var clientDb = apidb.Client(clientId_))
            {
                return await clientDb.InsertAsync(record_);
            }
        }

        /// <summary>
        /// The generated id is written back into the passed object so the caller can refer to the
        /// new row.
        /// </summary>
        async Task InsertBillingType(string clientId_, BillingType bt_) => bt_.idx = await InsertRecord(clientId_, bt_);

        async Task AddInsuranceCompany(string clientId_, InsuranceCompany ins_) => ins_.Idx = await InsertRecord(clientId_, ins_);

        /// <summary>
        /// PhysicianAddModel has no key property, so the id comes only from the insert and is
        /// joined with the code and upin in the view model.
        /// </summary>
        async Task<PhysicianViewModel> AddPhysician(string clientId_, PhysicianAddModel phy_)
        {
            return new PhysicianViewModel { id = await InsertRecord(clientId_, phy_), code = phy_.code, upin = phy_.upin };
        }

        async Task<UserViewModel> AddUser(string clientId_, UserAddModel user_)
        {
            return new UserViewModel { id = await InsertRecord(clientId_, user_), code = user_.code };
        }

        async Task<Medication> AddMedication(string clientId_, Medication med_)
        {
            med_.Idx = await InsertRecord(clientId_, med_);
            return med_;
        }
    }
}
