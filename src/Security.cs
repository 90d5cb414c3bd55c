/*
 * Declares the license records: a signed envelope of payload, signature and algorithm, and the
 * rights it grants.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TrackPixel;

public record LicenseEnvelope(string payload,string signature,string algorithm);
public record LicenseRights(string product,int licenseId,string device,int seats,long issued,long expires);
