using System;
using System.ServiceModel;

namespace KNmParamBD.ServiceReference
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmParamWCF", SessionMode = System.ServiceModel.SessionMode.Required)]
    public interface IKNmParamWCF
    {

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmParamWCF/AS_ApplyUpdatesResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmParamWCF/AS_GetRecordsResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmParamWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmParamWCF/AS_GetProviderNamesResponse")]        
        object AS_GetProviderNames();

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmParamWCF/AS_GetParamsResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmParamWCF/AS_RowRequestResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AS_Execute", ReplyAction = "http://kactus/IKNmParamWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmParamWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/Generic", ReplyAction = "http://kactus/IKNmParamWCF/GenericResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmParamWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmParamWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmParamWCF/BuscarPathProgramaArregloResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmParamWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmParamWCF/AsignaEmpresaResponse"), System.ServiceModel.ServiceKnownType(typeof(object[]))]        
        void AsignaEmpresa(object[] pDataIN);
        
        [System.ServiceModel.ServiceKnownType(typeof(object[]))]
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmParamWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmParamWCF/EjecutarSQLResponse")]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
