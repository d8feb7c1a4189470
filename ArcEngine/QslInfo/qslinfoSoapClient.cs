using System.CodeDom.Compiler;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ArcEngine.QslInfo;

/// <summary>
/// Request of the qslinfo operation: the callsign looked up and a note naming the asking
/// software and user.
/// </summary>
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "qslinfo", WrapperNamespace = "http://www.qslinfo.de", IsWrapped = true)]
public sealed class qslinfoRequest
{
    [MessageBodyMember(Namespace = "http://www.qslinfo.de", Order = 0)]
    public string call;

    [MessageBodyMember(Namespace = "http://www.qslinfo.de", Order = 1)]
    public string msg;

    public qslinfoRequest()
    {
    }

    public qslinfoRequest(string call, string msg)
    {
        this.call = call;
        this.msg = msg;
    }
}

/// <summary>
/// Reply of the qslinfo operation: the QSL routing text, lines separated by '\n'.
/// </summary>
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
[MessageContract(WrapperName = "qslinfoResponse", WrapperNamespace = "http://www.qslinfo.de", IsWrapped = true)]
public sealed class qslinfoResponse
{
    [MessageBodyMember(Namespace = "http://www.qslinfo.de", Order = 0)]
    public string qslinfoResult;

    public qslinfoResponse()
    {
    }

    public qslinfoResponse(string qslinfoResult)
    {
        this.qslinfoResult = qslinfoResult;
    }
}

/// <summary>
/// SOAP client of the qslinfo service. The parameterless constructor takes the endpoint
/// configured for the contract "QslInfo.qslinfoSoap" in the application configuration.
/// </summary>
[GeneratedCode("System.ServiceModel", "4.0.0.0")]
public sealed class qslinfoSoapClient : ClientBase<qslinfoSoap>, qslinfoSoap
{
    public qslinfoSoapClient()
    {
    }

    public qslinfoSoapClient(string endpointConfigurationName) : base(endpointConfigurationName)
    {
    }

    public qslinfoSoapClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
    {
    }

    qslinfoResponse qslinfoSoap.qslinfo(qslinfoRequest request)
    {
        return Channel.qslinfo(request);
    }

    /// <summary>
    /// The QSL routing text for the call; empty when the service returns none.
    /// </summary>
    public string qslinfo(string call, string msg)
    {
        qslinfoResponse response = ((qslinfoSoap)this).qslinfo(new qslinfoRequest(call, msg));
        return response.qslinfoResult ?? string.Empty;
    }
}
