/*
 * Copies a patient record from xLab into the web portal's own model and saves portal visits
 * together with their insurance and samples. Both the mappers and the saver rely on each record's
 * recordstatus: "New" means insert, "Dirty" means update, and "Existing" means left alone.
 * MapXlabToMaster loads the client's lookup lists once and passes them to the mappers in turn.
 * When a mapper finds no match, it creates the missing physician, user, insurer, billing type or
 * medication from xLab data and often appends it to the shared list, so later steps can find it.
 * InsertOrUpdateVisit then stores the visit, then its insurance, then each sample, and stops at
 * the first error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using Dapper.Contrib.Extensions;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using WebPortal.Service.Extensions;
using WebPortal.Types;
using xLab.Types;

namespace WebPortal.Services
{
    public partial class ApiService
    {
        /// <summary>
        /// Success is a response whose Values list is empty; any failure returns the error entries
        /// collected up to that point. Only "New" and "Dirty" visits do any work, so any other
        /// status, such as "Existing", returns an empty response.
        /// </summary>
        public async Task<ApiResponse<InsertOrUpdateResp>> InsertOrUpdateVisit(string clientId_, Visit visit_)
        {
            try
            {
                var resp = new InsertOrUpdateResp();

                switch (visit_.recordstatus)
                {
                    case "New":
                        if (visit_.Visitid.IsEmptyOrAutoRn())
                        {
                            // If Visit Id is Empty, generate next available
                            visit_.Visitid = ClaimNextVrn();
                        }

                        // A non-null result from ClientTransaction is taken as failure and
                        // reported as error code 3. Idx is set inside the callback, so the
                        // insurance and sample links below only get the new key after this insert
                        // has run.
                        if (await apidb.ClientTransaction(clientId_, async (db, txn, ct) => { visit_.Idx = await db.InsertAsync(visit_, txn); }) != null)
                        {
                            resp.Values.Add(new SaveUpdateError
                            {
                                ErrorCode = 3,
                                FieldName = "",
                                ErrorText = "Failed to Insert Visit"
                            });

                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }

                        // The status is switched before the children are saved, so if the
                        // insurance or a sample fails below, the visit object is still marked as
                        // stored.
                        visit_.recordstatus = "Existing";
                        // Points the insurance at the visit key that was just inserted before the
                        // insurance is saved.
                        visit_.VisitInsurance.visit = visit_.Idx;

                        var insResp1 = await InsertOrUpdateVisitInsurance(clientId_, visit_.VisitInsurance);

                        // An insurance error ends the save here, before any sample is written.
                        if (insResp1.Data.Values.Count > 0)
                        {
                            resp.Values.AddRange(insResp1.Data.Values);
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }

                        // Each sample gets the patient id, MRN, visit key and visit number copied
                        // from the visit, so it points at the stored visit. Samples are saved in
                        // order. If the third one fails, the first two stay saved and the method
                        // returns the third sample's errors.
                        foreach (var s in visit_.Samples)
                        {
                            s.Patient_id = visit_.Patientid;
                            s.patient_mrn = visit_.Patient_mrn;
                            s.Visit_id = visit_.Idx;
                            s.visit_rn = visit_.Visitid;

                            var sampleResp = await InsertOrUpdateSample(clientId_, s);

                            if (sampleResp.Data.Values.Count > 0)
                            {
                                resp.Values.AddRange(sampleResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }

                        break;

                    case "Dirty":
                        // An update runs on a plain client connection with no transaction. A false
                        // result from UpdateAsync is reported as error code 4.
                        using (var clientDb = apidb.Client(clientId_))
                        {
                            if (!await clientDb.UpdateAsync(visit_))
                            {
                                resp.Values.Add(new SaveUpdateError
                                {
                                    ErrorCode = 4,
                                    FieldName = "",
                                    ErrorText = "Failed to Update Visit"
                                });
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }

                        visit_.recordstatus = "Existing";
                        // Same child sequence as the insert branch: insurance first, then samples,
                        // each stopping at its first error.
                        visit_.VisitInsurance.visit = visit_.Idx;

                        var insResp2 = await InsertOrUpdateVisitInsurance(clientId_, visit_.VisitInsurance);

                        if (insResp2.Data.Values.Count > 0)
                        {
                            resp.Values.AddRange(insResp2.Data.Values);
                            return new ApiResponse<InsertOrUpdateResp>(resp);
                        }

                        foreach (var s in visit_.Samples)
                        {
                            s.Patient_id = visit_.Patientid;
                            s.patient_mrn = visit_.Patient_mrn;
                            s.Visit_id = visit_.Idx;
                            s.visit_rn = visit_.Visitid;

                            var sampleResp = await InsertOrUpdateSample(clientId_, s);

                            if (sampleResp.Data.Values.Count > 0)
                            {
                                resp.Values.AddRange(sampleResp.Data.Values);
                                return new ApiResponse<InsertOrUpdateResp>(resp);
                            }
                        }

                        break;
                }

                return new ApiResponse<InsertOrUpdateResp>(resp);
            }
            catch (Exception)
            {
                // Any exception from the database or child saves is turned into the generic
                // fetch-failure response instead of being thrown.
                return Api.UnableToFetchData<InsertOrUpdateResp>();
            }
        }

        /// <summary>
        /// Reads the client's weight units from the param table, mapping each row's name to Code
        /// and value to Value.
        /// </summary>
        public async Task<List<WeightUnits>> GetWeightUnits(string clientId_)
        {
            var sqlStmt = @"
SELECT p.name AS Code, p.value AS Value
FROM param p
WHERE p.module_name = 'units_weight'";

            using (var clientDb = apidb.Client(clientId_))
            {
                return (await clientDb.QueryAsync<WeightUnits>(sqlStmt)).ToList();
            }
        }

        public async Task<string> GetWpdsBaseUrl()
        {
            using (var xlab = apidb.xLab)
            {
                var sqlStmt = @"SELECT * FROM xdataserver WHERE xds_name = 'WPDS-API'";
                var serverInfo = await xlab.QueryFirstOrDefaultAsync<xDataServerDto>(sqlStmt);

                return serverInfo == null ? string.Empty : "https://" + serverInfo.xds_ip + ":" + serverInfo.xds_port + "/api/wpds/";
            }
        }

        /// <summary>
        /// Makes a one-off token by encrypting the current UTC time as text with a fresh random
        /// key. It stores the token in the client's wpds_tokens table and returns it.
        /// </summary>
        public async Task<string> GenerateWpdsAuthToken(string clientId_)
        {
            string key;
            using (var rng = RandomNumberGenerator.Create())
            {
                // Thirty-two random bytes give a 44-character Base64 key. The key exists only
                // inside this call; only the encrypted token is stored and returned.
                var keyBytes = new byte[32];
                rng.GetBytes(keyBytes);
                key = Convert.ToBase64String(keyBytes);
            }

            var token = WebPortal.Types.Crypto.Rijndael.Encrypt(DateTime.UtcNow.ToString(), key);

            using (var clientDb = apidb.Client(clientId_))
            {
                var sqlStmt = @"INSERT INTO wpds_tokens (`token`) VALUES (@token);";
                await clientDb.ExecuteAsync(sqlStmt, new { token });

                return token;
            }
        }

        /// <summary>
        /// The order of the mappers matters. MapVisit creates Visits[0] if needed, and
        /// MapVisitInsurance, MapSample and MapMedications index it directly. MapSample creates
        /// Samples[0] before MapMedications reads it. sysPhysicians and sysUsers are shared by
        /// MapPatient and MapSample, so a physician added in one step is found in the next. The
        /// mappers' return values are ignored, and this method always returns true unless an
        /// exception escapes.
        /// </summary>
        public async Task<bool> MapXlabToMaster(MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId_)
        {
            var sysTests = await GetSysTests(clientId_);
            var sysIcds = await GetIcds(clientId_);
            var sysBillingTypes = await GetBillingTypes(clientId_);
            var sysMedications = await GetMedications(clientId_);
            var sysInsuranceCompanies = await GetInsuranceCompanies(clientId_);
            var sysPhysicians = await GetPhysiciansInternal(clientId_);
            var sysUsers = await GetUsersInternal(clientId_);
            var races = await GetRaces(clientId_);
            var xLabEthnicGroups = await GetXLabEthnicGroups();

            await MapPatient(sysPhysicians, sysUsers, MpObj, xLabPatient, races, xLabEthnicGroups, clientId_);
            await MapVisit(sysBillingTypes, MpObj, xLabPatient, clientId_);
            await MapVisitInsurance(sysInsuranceCompanies, MpObj, xLabPatient, clientId_);
            await MapSample(sysPhysicians, sysUsers, MpObj, xLabPatient, clientId_);
            await MapMedications(sysMedications, MpObj, xLabPatient, clientId_);
            await MapOrder(sysTests, sysIcds, sysUsers, MpObj, xLabPatient, clientId_);
            return true;
        }

        public async Task<bool> MapPatient(List<PhysicianViewModel> sysPhysicians, List<UserViewModel> sysUsers, MasterPatientObject MpObj, PatientDtoType xLabPatient,
                                       List<Race> races_, List<XLabEthnicGroup> xLabEthnicGroups_, string clientId_)
        {
            // The two lambdas turn the xLab race and ethnic-group indexes into codes, and give
            // null when no entry matches.
            xLabPatient.ToWebPortalType(
                MpObj.Patient,
                idx => races_.FirstOrDefault(r => r.idx == idx)?.code,
                xlIdx => xLabEthnicGroups_.FirstOrDefault(r => r.e_idx == xlIdx)?.e_code
                );

            if (xLabPatient.pt_primaryphysician != null)
            {
                // The physician is found through the sample's doctor code and ordering-physician
                // id, and then registered as a portal user too.
                var phyId = await TryAddPhysician(sysPhysicians, xLabPatient.visit.sample.doc_code, xLabPatient, clientId_);
                if (phyId != null)
                {
                    var phy = sysPhysicians.Find(p => p.id == phyId);
                    await GetOrAddPhysicianAsUser(sysUsers, phy.code, xLabPatient.visit.sample.s_orderphysician, clientId_);
                }
                else
                {
                    // A null physician id stops the mapping with false before the patient's status
                    // is changed.
                    return false;
                }
            }

            // Moving an already-stored patient from "Existing" to "Dirty" marks it for update; a
            // "New" patient keeps its status and is inserted.
            if (MpObj.Patient.recordstatus == "Existing")
                MpObj.Patient.recordstatus = "Dirty";

            return true;
        }

        public async Task<bool> MapVisit(List<BillingType> sysBillingTypes, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            Visit visit;
            // Only the first visit is ever mapped. When the patient has none, an empty visit is
            // created and added so the later mappers can use Visits[0].
            if (MpObj.Patient.Visits.Count() == 0)
            {
                visit = new Visit();
                MpObj.Patient.Visits.Add(visit);
            }
            else
            {
                visit = MpObj.Patient.Visits[0];
            }

            xLabPatient.visit.ToWebPortalType(visit);

            // Billing types are matched by exact code. An unknown code is inserted using the xLab
            // code and description, but is not added to sysBillingTypes.
            var bt = sysBillingTypes.Find(b => b.code == xLabPatient.visit.bt_code);
            if (bt == null)
            {
                bt = new BillingType { code = xLabPatient.visit.bt_code, desc = xLabPatient.visit.bt_desc };
                await InsertBillingType(clientId, bt);
            }

            // For a newly inserted billing type, idx is read from the object after
            // InsertBillingType returns.
            visit.BillingCode = bt.idx;

            if (visit.recordstatus == "Existing")
                visit.recordstatus = "Dirty";

            return true;
        }

        public async Task<bool> MapVisitInsurance(List<InsuranceCompany> sysInsuranceCompanies, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var visit = MpObj.Patient.Visits[0];

            var rels = await GetRelationships(clientId);
            // Relationships are loaded on every call, and the lambda turns the xLab relationship
            // index into the portal's Code, or null if no match.
            xLabPatient.visit.VisitInsurance.ToWebPortalType(visit.VisitInsurance, idx => rels.FirstOrDefault(r => r.idx == idx)?.Code);

            if (xLabPatient.visit.VisitInsurance.vins_pinsurance != null)
            {
                // Insurers are matched by carrier code. When none matches, the company is fetched
                // from xLab by the insurance id, the first result is converted and then added for
                // the client. It is not appended to sysInsuranceCompanies.
                var pins = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.primarycarrier);
                if (pins == null)
                {
                    var insfilter = await xLab_InsuranceCompany(xLabPatient.visit.VisitInsurance.vins_pinsurance.Value);
                    pins = insfilter[0].ToWebPortalType();
                    await AddInsuranceCompany(clientId, pins);
                }

                visit.VisitInsurance.pinsid = pins.Idx;
            }

            if (xLabPatient.visit.VisitInsurance.vins_sinsurance != null)
            {
                // Same lookup as the primary insurer, using the secondary carrier code and id.
                var sins = sysInsuranceCompanies.Find(i => i.CarrierCode == xLabPatient.visit.VisitInsurance.secondarycarrier);
                if (sins == null)
                {
                    var insfilter = await xLab_InsuranceCompany(xLabPatient.visit.VisitInsurance.vins_sinsurance.Value);
                    sins = insfilter[0].ToWebPortalType();
                    await AddInsuranceCompany(clientId, sins);
                }

                visit.VisitInsurance.sinsid = sins.Idx;
            }

            // Only an insurance row that is already stored is moved to "Dirty"; a new one stays
            // "New".
            if (visit.VisitInsurance.recordstatus == "Existing")
                visit.VisitInsurance.recordstatus = "Dirty";

            return true;
        }

        /// <summary>
        /// Resolves a physician id in three steps: by code in the cached list; then, using the xLab
        /// physician fetched by the sample's ordering-physician id, by UPIN; and finally by
        /// creating the physician. A created physician is appended to sysPhysicians, so repeated
        /// calls find it by code.
        /// </summary>
        async Task<int?> TryAddPhysician(List<PhysicianViewModel> sysPhysicians, string code_, PatientDtoType xLabPatient, string clientId)
        {
            var phy = sysPhysicians.Find(p => p.code == code_);

            int? phyId = phy?.id;

            if (phy == null)
            {
                // The xLab lookup always uses s_orderphysician, whatever code_ was passed. First()
                // throws if xLab returns nothing.
                var phyfilter = await xLab_PhysicianAsync(xLabPatient.visit.sample.s_orderphysician.Value);
                var xPhy = phyfilter.First();
                phy = sysPhysicians.Find(p => p.upin == xPhy.doc_upin);

                if (phy == null)
                {
                    var newPhy = new PhysicianAddModel
                    {
                        code = xPhy.doc_code,
                        upin = xPhy.doc_upin,
                        lastName = xPhy.doc_lname,
                        firstName = xPhy.doc_fname,
                        middleName = xPhy.doc_middlename,
                        enabled = true
                    };

                    phy = await AddPhysician(clientId, newPhy);
                    sysPhysicians.Add(phy);
                }
                phyId = phy.id;
            }

            return phyId;
        }

        public async Task<bool> MapSample(List<PhysicianViewModel> sysPhysicians, List<UserViewModel> sysUsers, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var visit = MpObj.Patient.Visits[0];
            if (visit.Samples.Count == 0)
                visit.Samples.Add(new Sample());

            xLabPatient.visit.sample.ToWebPortalType(visit.Samples[0]);

            if (xLabPatient.visit.sample.s_orderphysician != null)
            {
                var phyId = await TryAddPhysician(sysPhysicians, xLabPatient.visit.sample.doc_code, xLabPatient, clientId);
                visit.Samples[0].Ordering_provider = phyId;
                if (phyId != null)
                {
                    var phy = sysPhysicians.Find(p => p.id == phyId);
                    await GetOrAddPhysicianAsUser(sysUsers, phy.code, xLabPatient.visit.sample.s_orderphysician, clientId);
                }
            }

            if (!string.IsNullOrWhiteSpace(xLabPatient.visit.sample.orderedby))
            {
                var uid = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.orderedby, xLabPatient.visit.sample.s_byordered.Value, clientId);
                visit.Samples[0].Orderedby = uid;
            }

            if (!string.IsNullOrWhiteSpace(xLabPatient.visit.sample.collectedBy))
            {
                var uid = await GetOrAddUser(sysUsers, xLabPatient.visit.sample.collectedBy, xLabPatient.visit.sample.s_bycollected.Value, clientId);
                visit.Samples[0].Collectedby = uid;
            }

            if (visit.Samples[0].recordstatus == "Existing")
                visit.Samples[0].recordstatus = "Dirty";

            return true;
        }

        /// <summary>
        /// Returns the portal id of the user with the given code. If there is none, it creates one
        /// from the xLab user record, and on any failure it returns -1, which callers store as the
        /// sample's Orderedby or Collectedby.
        /// </summary>
        async Task<int?> GetOrAddUser(List<UserViewModel> sysUsers, string UserCode_, int? UserId_, string clientId)
        {
            // Removes a leading client id from the code: with client "AB", "ABJSMITH" becomes
            // "JSMITH". A code equal to "AB" is left unchanged because it must be longer than the
            // client id.
            if (UserCode_.Length > clientId.Length && UserCode_.StartsWith(clientId))
                UserCode_ = UserCode_.Substring(clientId.Length);

            // Codes are compared ignoring case, so "jsmith" matches "JSMITH".
            var sysUsr = sysUsers.FirstOrDefault(itm => string.Compare(itm.code, UserCode_, StringComparison.OrdinalIgnoreCase) == 0);
            if (sysUsr != null)
                return sysUsr.id;

            try
            {
                // UserId_.Value throws when the id is null; that exception, like an empty xLab
                // result, is caught below and gives -1.
                var xUsrFilter = await this.xLab_UserAsync(UserId_.Value);
                var xUsr = xUsrFilter.First();

                // The new user takes the xLab login and code and stores a hash of the xLab
                // password, with portal, management and WPie access.
                var newUser = new UserAddModel
                {
                    enabled = true,
                    code = xUsr.ucode,
                    lastName = xUsr.ULname,
                    firstName = xUsr.UFname,
                    username = xUsr.ULogin,
                    password = PasswordHash.HashPassword(xUsr.UPassword),
                    homePage = "/portal/inbox",
                    acl = WebPortalUser.eACL.Access_WPie_Mgmt |
                                                   WebPortalUser.eACL.Access_WPortal |
                                                   WebPortalUser.eACL.Access_Wpie
                };

                sysUsr = await AddUser(clientId, newUser);
                // Permissions are filled from the same ACL flags before the user is cached in
                // sysUsers, so later lookups in this mapping run see a complete entry.
                sysUsr.Permissions = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                sysUsers.Add(sysUsr);

                return sysUsr.id;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        // Finds the physician among the system users by code;
        // if missing, looks the physician up in xLab and adds the physician as a user

        async Task<int?> GetOrAddPhysicianAsUser(List<UserViewModel> sysUsers, string PhysicianCode_, int? PhysicianId_, string clientId)
        {
            var sysUsr = sysUsers.FirstOrDefault(itm => string.Compare(itm.code, PhysicianCode_, StringComparison.OrdinalIgnoreCase) == 0);
            if (sysUsr != null)
                return sysUsr.id;

            try
            {
                var phyfilter = await xLab_PhysicianAsync(PhysicianId_.Value);
                var phy = phyfilter.First();

                var newUser = new UserAddModel
                {
                    enabled = true,
                    code = phy.doc_code,
                    lastName = phy.doc_lname,
                    firstName = phy.doc_fname,
                    username = phy.doc_code,
                    homePage = "/portal/inbox"
                };

                // The physician's stored password is trimmed. If it is null, empty or blank, a
                // random 16-byte Base64 password is used, so the account never gets an empty
                // password.
                var pwd = phy.doc_password?.Trim();
                if (string.IsNullOrEmpty(pwd))
                    pwd = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));

                newUser.password = PasswordHash.HashPassword(pwd);

                newUser.acl = WebPortalUser.eACL.Access_WPie_Mgmt |
                              WebPortalUser.eACL.Access_WPortal |
                              WebPortalUser.eACL.Access_Wpie;


                // The username is the physician code, and the access flags are the same as for
                // ordinary users created in GetOrAddUser.
                sysUsr = await AddUser(clientId, newUser);
                sysUsr.Permissions = WebPortalUser.PermissionList.FromAcl(newUser.acl);
                sysUsers.Add(sysUsr);

                return sysUsr.id;
            }
            catch (Exception)
            {
                // Any failure, including a null physician id or an empty xLab result, is reported
                // as -1. Both callers ignore this value.
                return -1;
            }
        }

        public async Task<bool> MapMedications(List<Medication> sysMedications, MasterPatientObject MpObj, PatientDtoType xLabPatient, string clientId)
        {
            var visit = MpObj.Patient.Visits[0];

            // Update / Create Medications
            foreach (var itm in xLabPatient.visit.sample.medications)
            {
                var medListMap = new SampleMedication();
                // xLab medications are matched to system medications by exact, case-sensitive
                // name. Unknown names are created and cached so later items in the same list reuse
                // them.
                var sysMed = sysMedications.FirstOrDefault(m => m.Name == itm.pmed_name);
                if (sysMed == null)
                {
                    sysMed = new Medication { Name = itm.pmed_name };
                    sysMed = await AddMedication(clientId, sysMed);
                    sysMedications.Add(sysMed);
                }

                medListMap.med_idx = sysMed.Idx;
                medListMap.hrs = itm.sd_hrs;
                medListMap.name = sysMed.Name;

                // An entry already on the sample with the same medication index is left as it is,
                // so its hrs value is not refreshed from xLab.
                var sm = visit.Samples[0].Medications.Find(m => m.med_idx == medListMap.med_idx);
                if (sm == null)
                {
                    visit.Samples[0].Medications.Add(medListMap);
                }
            }

            // Find removed medications
            foreach (var itm in visit.Samples[0].Medications)
            {
                // Entries just added above are still "New" and are skipped. Only previously stored
                // entries can be marked for deletion.
                if (itm.recordstatus == "New")
                    continue;

                // A stored entry whose name no longer appears in the xLab list, compared exactly,
                // is marked "Delete" rather than removed from the list.
                var m = xLabPatient.visit.sample.medications.Find(med => med.pmed_name == itm.name);
                if (m == null)
                {
                    itm.recordstatus = "Delete";
                }
            }

            return true;
        }
    }
}
