using System;
using System.Security.Cryptography;
using System.Net.NetworkInformation;

namespace Raldanor.Common.Licence
{
    public abstract class LicencePC : LicenceBase
    {
        private string _machineId = string.Empty;
        public string MachineId { get { return _machineId; } set { _machineId = value; } }

        public LicencePC(bool canBeDemo, string appVersion)
            : base(canBeDemo, appVersion)
        {
            // Calls the virtual GetMachineIdent from the constructor, so a subclass override runs
            // before the subclass constructor body.
            _machineId = GetMachineIdent();
        }

        public override string GetMachineIdent()
        {
            // Cached after the first call; setting MachineId replaces what is returned.
            if (!string.IsNullOrEmpty(_machineId))
                return _machineId;

            // cogemos la id de la máquina
            _machineId = GetMACAddress();
            // With no usable MAC an empty id is returned and not cached, so the next call tries
            // again.
            if (_machineId == string.Empty)
                return _machineId;

            // convertimos el valored de la MAc en base64 para facilitar la transmisión de la licencia vía HTTP
            _machineId = Common.ToBase64String(_machineId);

            // retornamos el valor de la id
            return _machineId;
        }

        public override string GenerateNewLicenceCode()
        {
            // generamos una licencia en base a la máquina y a la fecha y hora actual
            string clave = GetMACAddress() + System.DateTime.Now.ToString("yyyyMMddhhmmss");

            MD5 clave_md5 = new MD5CryptoServiceProvider();

            return Common.ToBase64String(Common.ByteArrayToString(clave_md5.ComputeHash(Common.StringToByteArray(clave))));
        }

        public static string GetMACAddress()
        {
            try
            {
                // obtenemos los interfaces de red
                NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();

                // cogemos la primera MAC que encontremos, sin importar que esté UP i corriendo
                string mac = string.Empty;
                // Takes the first non-empty address in enumeration order, whether or not the
                // interface is up.
                foreach (NetworkInterface ni in interfaces)
                {
                    mac = ni.GetPhysicalAddress().ToString();
                    if (!string.IsNullOrEmpty(mac))
                        break;
                }

                // devolvemos la MAC que que hemos escogido
                return mac;
            }
            catch (Exception)
            {
            }
            return string.Empty;
        }
    }
}
