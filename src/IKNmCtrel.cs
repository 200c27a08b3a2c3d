/*
 * Declares the COM-visible contract that KNmCtrel implements. It covers choosing the service
 * endpoint, logging in, and business calls that take variant-style object payloads, which the
 * implementation converts to object arrays before forwarding.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmCtrelBD
{
    [ComVisible(true)]
    [Guid("C1DFB2E2-550E-412D-9D86-481E7067A0CA")]
    public interface IKNmCtrel
    {
        void Set_Appserver(String servidor, String puerto);
        int ProgramLogin(Object p_data_in, out Object p_data_out,out String p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        int EjecutarSQL(Object pDataIN, out Object pDataOUT, out string pStError);

    }
}
