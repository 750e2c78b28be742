namespace KNmCaltuBD.ServiceReference {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmCaltuWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IKactusService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmCaltuWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmCaltuWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmCaltuWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmCaltuWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_GetParams", ReplyAction="http://kactus/IKNmCaltuWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmCaltuWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AS_Execute", ReplyAction="http://kactus/IKNmCaltuWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/ProgramLogin", ReplyAction="http://kactus/IKNmCaltuWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/Generic", ReplyAction="http://kactus/IKNmCaltuWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmCaltuWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmCaltuWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmCaltuWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/GenerarRMT", ReplyAction="http://kactus/IKNmCaltuWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmCaltuWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/EjecutarSQL", ReplyAction="http://kactus/IKNmCaltuWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmCaltuWCF/ManejoDeTransac", ReplyAction="http://kactus/IKNmCaltuWCF/ManejoDeTransacResponse")]
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int ManejoDeTransac(object[] pDataIn, out object[] pDataOut, out string pStError);
    }
}
