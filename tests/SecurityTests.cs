/*
 * Power up a SuperAlgo job on a simulated W25Q16JV socket, then test RPMC root-key setup and the
 * host's HSM wrapper: storing data objects, RSA key pairs, and issuing and re-signing
 * certificates. Each test builds its own runner through PoweredAlgo, so the tests share no state.
 * Results are read from console output, exception messages and the simulated flash's root-key
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using DorvaTix;
using DorvaTix.StdOperations;
using DorvaTix.SuperAlgo;
using ViperExceptions;
using ViperHost;
using Xunit;

namespace Tests;

/// <summary>RPMC operations on the chip and AlgoHsmCall through the host's HSM.</summary>
public class SecurityTests
{
    /// <summary>
    /// Every HSM key-generation, sign, verify, encrypt and decrypt call in these tests uses this
    /// mechanism string.
    /// </summary>
    private const string Mechanism = "RSA&SHA256";

    /// <summary>
    /// Runs PowerUp before returning, so the chip already answers commands. The runner is returned
    /// too, so tests can inspect runner.Socket.Flash.
    /// </summary>
    private static (JobRunner Runner, BaseAlgo Algo) PoweredAlgo()
    {
        var runner = new JobRunner("SuperAlgo", new SimulatedSocket("W25Q16JV"));
        var algo = (BaseAlgo)runner.Create();
        algo.PowerUp.Run();
        return (runner, algo);
    }

    [Fact]
    public void RpmcSetupWritesRootKeyZeroAndASecondRunFindsItWritten()
    {
        var (runner, algo) = PoweredAlgo();
        var setup = new RpmcSetup(algo.FpgaApiV04, new StdSpiAlgorithmSettings());

        // On a fresh simulated chip the first run reports status 0x80 and fills root-key slot 0
        // with the bytes 0, 1, …, 31.
        Assert.Contains("Passed to set new Root Key - Status:0x80 ", JobTests.ConsoleOutput(setup.Run));
        Assert.Equal(Enumerable.Range(0, 32).Select(i => (byte)i), runner.Socket.Flash.RootKeys[0]);

        // A second run on the same runner reports status 0x02, which shows the slot is detected as
        // already written.
        Assert.Contains("Root Key is already set - Status:0x02 ", JobTests.ConsoleOutput(setup.Run));
    }

    [Fact]
    public void RpmcOperationWritesTheRootKeyOnlyInJobFourAndChecksTheSignature()
    {
        var (runner, algo) = PoweredAlgo();
        byte[] key = RandomNumberGenerator.GetBytes(32);
        var rpmc = new RpmcOperation(algo.FpgaApiV04, new StdSpiAlgorithmSettings(), algo);
        // The key is stored in the HSM, and the operation only gets a handle to it.
        rpmc.PrivateRpmcKey1.Handle = algo.HsmCall.CreateObject("AES_KEY_TEMPLATE", key);

        algo.JobProcessEnum = BaseAlgo.JobProgVerifyProcess.ProgrammingVerify;
        // A ProgrammingVerify run expects an existing root key, so it fails on the blank chip.
        Assert.Contains("Root Key Register Uninitialized", Assert.Throws<ViperException>(rpmc.Run).Message);

        // A run with job process value 4 writes the key into slot 0 and leaves every other slot
        // null.
        algo.JobProcessEnum = (BaseAlgo.JobProgVerifyProcess)4;
        rpmc.Run();
        Assert.Equal(key, runner.Socket.Flash.RootKeys[0]);
        Assert.All(runner.Socket.Flash.RootKeys.Skip(1), Assert.Null);

        // The verify run passes while the handle still points at the written key. After the handle
        // is swapped for a random key, the signature check fails.
        algo.JobProcessEnum = BaseAlgo.JobProgVerifyProcess.ProgrammingVerify;
        rpmc.Run();
        rpmc.PrivateRpmcKey1.Handle = algo.HsmCall.CreateObject("AES_KEY_TEMPLATE", RandomNumberGenerator.GetBytes(32));
        Assert.Contains("Signature Mismatch", Assert.Throws<ViperException>(rpmc.Run).Message);

        // RpmcBusy keeps the simulated chip busy, so each job hits its own timeout message.
        // Task.Run with a 60-second wait turns a hang into a test failure instead of a blocked
        // run.
        runner.Socket.Flash.RpmcBusy = true;
        foreach (var (job, timeout) in new[] { ((BaseAlgo.JobProgVerifyProcess)4, "Write Root Key Register timeout"), (BaseAlgo.JobProgVerifyProcess.ProgrammingVerify, "Update HMAC Register timeout") })
        {
            algo.JobProcessEnum = job;
            var run = Task.Run(() => Assert.Throws<ViperException>(rpmc.Run));
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "a busy chip never timed out");
            Assert.Contains(timeout, run.Result.Message);
        }
    }

    [Fact]
    public void HsmObjectsAreStoredReadAndDestroyed()
    {
        var hsm = PoweredAlgo().Algo.HsmCall;
        byte[] data = { 1, 2, 3, 4 };

        string handle = hsm.CreateObject("{{LABEL, fw_internal}}", data);
        Assert.Equal(data, hsm.getDataObject(handle));
        hsm.DestroyDataObject(handle);
        Assert.Throws<ViperException>(() => hsm.getDataObject(handle));

        // A SuperAlgo constructed directly, without a runner or power-up, makes getDataObject fail
        // with the "HSM returns a null" message.
        Assert.Contains("HSM returns a null", Assert.Throws<ViperException>(() => new SuperAlgo().HsmCall.getDataObject(handle)).Message);
    }

    [Fact]
    public void HsmKeyPairSignsVerifiesEncryptsAndDecrypts()
    {
        var hsm = PoweredAlgo().Algo.HsmCall;
        // keys[0] acts as the public key (verify, encrypt) and keys[1] as the private key (sign,
        // decrypt).
        string[] keys = hsm.GenerateKeyPair(Mechanism, "RSA_2048", "RSA_2048");
        byte[] data = { 1, 2, 3, 4 };

        byte[] signature = hsm.Sign(Mechanism, keys[1], data);
        Assert.True(hsm.Verify(Mechanism, keys[0], data, signature));
        Assert.False(hsm.Verify(Mechanism, keys[0], new byte[] { 1, 2, 3, 5 }, signature));
        Assert.Equal(data, hsm.Decrypt(Mechanism, keys[1], hsm.Encrypt(Mechanism, keys[0], data)));
    }

    [Fact]
    public void IssuedCertificatesVerifyWithTheirKeyAndAnAddedSignature()
    {
        var hsm = PoweredAlgo().Algo.HsmCall;
        string[] keys = hsm.GenerateKeyPair(Mechanism, "RSA_2048", "RSA_2048");
        byte[] publicKey = hsm.getDataObject(keys[0]), privateKey = hsm.getDataObject(keys[1]);

        // The certificate is issued from the raw key bytes read back from the HSM. Verifying it
        // against a freshly generated, unrelated public key must fail.
        byte[] certificate = hsm.UpdateCertificate(null, null, privateKey, publicKey, "device 1", new byte[] { 1 },
            "20260101000000Z", "99991231235959Z", "device1.example", "");
        Assert.True(hsm.VerifyCertificate(certificate, publicKey));
        Assert.False(hsm.VerifyCertificate(certificate, hsm.getDataObject(hsm.GenerateKeyPair(Mechanism, "RSA_2048", "RSA_2048")[0])));

        // The dictionary overload issues a certificate from named entries, and it must verify with
        // the same public key.
        byte[] fromArguments = hsm.UpdateCertificate(new Dictionary<string, object>
        {
            ["privateKeyBytes"] = privateKey, ["updatePublicKey"] = publicKey, ["updatedSubjectCn"] = "device 2",
            ["updateSerialNo"] = new byte[] { 2 }, ["startDate"] = "20260101000000Z", ["endDate"] = "20360101000000Z",
        });
        Assert.True(hsm.VerifyCertificate(fromArguments, publicKey));

        // The first element of the certificate's outer DER SEQUENCE is the signed portion. Signing
        // it and merging the signature back gives a valid certificate, while a signature over the
        // public-key bytes must not verify.
        byte[] signedData = new AsnReader(certificate, AsnEncodingRules.DER).ReadSequence().ReadEncodedValue().ToArray();
        Assert.True(hsm.VerifyCertificate(hsm.MergeCertificateSignature(certificate, hsm.Sign(Mechanism, keys[1], signedData), ""), publicKey));
        Assert.False(hsm.VerifyCertificate(hsm.MergeCertificateSignature(certificate, hsm.Sign(Mechanism, keys[1], publicKey), ""), publicKey));
    }
}
