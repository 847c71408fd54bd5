// Example caller of both libraries:
//   clone SOURCE DEST              copies a folder tree, printing each report
//   portal CLIENTID PATIENT.json   maps an xLab patient onto the portal's master patient object and saves its visit
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using DirectoryClone;
using WebPortal.Services;
using WebPortal.Types;
using xLab.Enums;
using xLab.Types;

/// <summary>
/// Sends error reports to standard error and every other report to standard output.
/// </summary>
class ConsoleCallBack : ICloneCallBack
{
    public void OnError(string message) => Console.Error.WriteLine("Error: " + message);
    public void OnDataReceived(string message) => Console.WriteLine(message);
}

static class Program
{
    /// <summary>
    /// Exit code 2 means the arguments matched neither command, 1 that the command failed and 0
    /// success.
    /// </summary>
    static async Task<int> Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "clone")
            return await Clone(args[1], args[2]);
        if (args.Length == 3 && args[0] == "portal")
            return await Portal(args[1], args[2]);

        Console.Error.WriteLine("usage: clone SOURCE DEST | portal CLIENTID PATIENT.json");
        return 2;
    }

    static async Task<int> Clone(string source, string dest)
    {
        ICloneCallBack callBack = new ConsoleCallBack();
        // The callback gets the state, a message and the total and processed counts, so a progress
        // report prints as the state, the message and, for example, (2/3).
        var ok = await CloneDirectory.CloneDirAsync(source, dest, (state, message, total, processed) =>
        {
            if (state == State.Error)
                callBack.OnError(message);
            else
                callBack.OnDataReceived($"{state}: {message} ({processed}/{total})");
        });
        return ok ? 0 : 1;
    }

    static async Task<int> Portal(string clientId, string patientFile)
    {
        // The file holds an xLab patient as JSON whose property names match PatientDtoType.
        var xLabPatient = JsonSerializer.Deserialize<PatientDtoType>(File.ReadAllText(patientFile));
        var api = new ApiService(new ApiDb());

        var mpObj = new MasterPatientObject();
        // Mapping fills mpObj with the visit that the code below reads as Visits[0].
        await api.MapXlabToMaster(mpObj, xLabPatient, clientId);
        var visit = mpObj.Patient.Visits[0];
        // The visit row stores the patient's mrn, so it is copied from the mapped patient before
        // saving.
        visit.Patient_mrn = mpObj.Patient.mrn;

        var resp = await api.InsertOrUpdateVisit(clientId, visit);
        // A null Data carries its reason in Message; otherwise any entry in Values is a record
        // that failed to save.
        if (resp.Data == null || resp.Data.Values.Count > 0)
        {
            Console.Error.WriteLine("Error: " + (resp.Message ?? resp.Data.Values[0].ErrorText));
            return 1;
        }

        foreach (var unit in await api.GetWeightUnits(clientId))
            Console.WriteLine($"Weight unit: {unit.Code} = {unit.Value}");
        Console.WriteLine("WPDS base URL: " + await api.GetWpdsBaseUrl());
        Console.WriteLine("WPDS token: " + await api.GenerateWpdsAuthToken(clientId));
        // The printed visit includes the Idx values and numbers the save wrote back into it.
        Console.WriteLine("Saved visit: " + JsonSerializer.Serialize(visit, new JsonSerializerOptions { WriteIndented = true }));
        return 0;
    }
}
