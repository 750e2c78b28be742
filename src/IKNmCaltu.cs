/*
 * Declares the COM-visible contract for the application's own remote operations, alongside the
 * Midas.IAppServer calls. Parameters are typed as object so COM callers can pass variants, which
 * the implementation casts to object[] where needed. Set_Appserver chooses the endpoint and must
 * come first.
 */
using System;
using System.Runtime.InteropServices;
using Midas;

namespace KNmCaltuBD
{
    [ComVisible(true), Guid("0C4EBBD3-517D-4930-9C2F-EDF2D400228D")]
    public interface IKNmCaltu
    {
        void Set_Appserver(string pStServidor, string pStServicio);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        int ManejoDeTransac(object pDataIn, out object pDataOut, out string pStError);

    }
}
