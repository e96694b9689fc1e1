// Stand-in for the update server (the publisher's download server), for the tests only. It is an
// HttpListener on 127.0.0.1 that serves <id>/latest.json, <id>/latest.sig and the update file, the
// way Aktualisierung asks for them. TRESOR_BACKUP_UPDATEURL points the program at it.
// It signs with the private half of the key made for this project; the public half is the
// resource SkySchluessel (TresorBackup/SkySchluessel.xml). A release build puts the
// publisher's public key there instead.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace TresorBackup
{
    public sealed class UpdateServer : IDisposable
    {
        const string PrivaterSchluessel = "<RSAKeyValue>" +
            "<Modulus>p7qcSrXaV7sNKTP7kGBXrcfKlZ6JLpaalBelsT29GsA2eMhba+yXpaEc9k4jCHFEyu1jOkZ6ZdcGsIhQC7pa2nC2TD2Wwg5rjCiCPX3im1venBFN7t/7+oVvcTu3cIb7Zy8fXfYK0ySIuh2DsxcIG5Snlm9waOXN6ttn/13+fqFkqiQwQZWyiEprt5CAfzpry34oNB1RtkZbH01FbVcfv0ur2bJThSRtCF4ZO0M0tNgLke7zQOk2+IuwCFDZvylVh8bTke0FQDlcYS+Y3BNXUM19Wdrse+YZSzL3hql5JxokICOMbx5xPC4OP4m4hSsCQ0Y31XjVeStK+YQ5igUjeQ==</Modulus>" +
            "<Exponent>AQAB</Exponent>" +
            "<P>0OcvdMKrxdRfjpQem+tzovIZ3Y/eZgETc/9weaPIziBJzGUYFb4PNLIjGW0L56wWMWZR7YcElD8/E6K49egflHaXaxcJJXHco7FGOK82URRBtVl1Qtq1Hf+S99FT4HPWW4nIZCZAxgJslyVel+t2vjkOPQug6ayZwP8075Ft6ls=</P>" +
            "<Q>zYsQ3cythZ2Kupd+FRjYRpEcJl2u7piXbQMe8RU0GhP+hCJ7k6MZtJ4r00EMxv5XGO5gnZaZ3v5FI7mBj+IGGQt45zXADv1gof70cU7LDOW26NkHNCC9SX9/g1uMTV9Rs8IVwsu8D9yq1dFiHVn2dEAHr1UQiA8w5suyi1NlSbs=</Q>" +
            "<DP>Gsqbfnj8+Kks/Cco6cw/j1VHVe/+kMxwhz7qWN9VgIIJlOoeNaOjZZm3AKrIjRS33+wEc9cOEkkuOMF0wSzc5/hxoO1aYfABYQj6PYjTCYD0kGKBtGpCMi+11IyHGlEg26qHBbkWM47aCGRlhkxPdUPx/IhCQdW9/k98pYDcPOM=</DP>" +
            "<DQ>H5eFUyH3dbb+MKnCNknoTAhXtEnn7kJD2/yDz/g7VtrF3tdR+SIzfEBnagPwi9Fh37Ib5XzVT6HzTIdhs5TA7S6HObpYN7WYGa4PMi8zJFtWXrmk0s1JarePCMiUavwAmcl2AMfBswpus4iINQyzxbBlvfwsG02CbabXXXTG96s=</DQ>" +
            "<InverseQ>B1LM0H8oMn/T2Fgr5bHxBJHMtDswGUHnMU/KwbNIsPeIN2KAIwvHEhA7iBhcmPSZZMBwNiHynF3yN+uY6bajBUZ/PfghyxQbEh+SZ403Cj46lDNvoCmWAxxXOEYHBzzCVGcZSZdsjYCHah9VeU0QeDW7d3UIIV9330ABgtkCnCg=</InverseQ>" +
            "<D>GjRmfKmivjgkGz7a27ihmi3vsaZ+KkAvUFnNcj6CD+7d08sBtX/WRXNBch3NDWGc7NNfwFgIgWaxzdzOHLb1wNEBOjIZHqJgHRqrFm5XfAxDYEC32001MfOs8JTy2OrN1lYfYW+yS0CW9/TqgY1kn+J+uFsaxdi5birvOY921lOiBVNdbJ5RQMauPw1NahhfVGmo+Tk/wztrPZhP1gOOT/KrTs4pqMt/zb7ZKAjvvirlm+qXHoRsxgipysEGRu5WTuYvlhy9YBkydl0eAKXwPaeuYZk5ZGMu8QRWSTTQxwG4TV22OHGKs2V4t0Voc4n1L9KRx2HrbEfv1rV4d5iwnQ==</D>" +
            "</RSAKeyValue>";

        readonly HttpListener http = new HttpListener();
        /// <summary>Was der Server ausliefert, nach Pfad ohne führenden Schrägstrich.</summary>
        public readonly Dictionary<string, byte[]> Dateien = new Dictionary<string, byte[]>();
        public readonly string Basis;

        public UpdateServer()
        {
            var frei = new TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            Basis = "http://127.0.0.1:" + port + "/";
            http.Prefixes.Add(Basis);
            http.Start();
            new Thread(Bedienen) { IsBackground = true }.Start();
        }

        /// <summary>Stellt eine Datei als neue Version bereit: Beschreibung aus der echten Datei, unterschrieben.</summary>
        public void Veroeffentlichen(string id, string version, string datei, byte[] inhalt)
        {
            string sha;
            using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(inhalt)).Replace("-", "").ToLowerInvariant();
            byte[] json = Encoding.UTF8.GetBytes("{\"id\":\"" + id + "\",\"version\":\"" + version + "\",\"datei\":\"" + datei
                + "\",\"groesse\":" + inhalt.Length + ",\"sha256\":\"" + sha + "\"}");
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PrivaterSchluessel);
                Dateien[id + "/latest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(json, CryptoConfig.MapNameToOID("SHA256"))));
            }
            Dateien[id + "/latest.json"] = json;
            Dateien[id + "/" + datei] = inhalt;
        }

        void Bedienen()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                byte[] daten;
                // The query string (the cache breaker) is not part of the lookup.
                if (!Dateien.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out daten)) c.Response.StatusCode = 404;
                else c.Response.OutputStream.Write(daten, 0, daten.Length);
                c.Response.Close();
            }
        }

        public void Dispose() { http.Close(); }
    }
}
