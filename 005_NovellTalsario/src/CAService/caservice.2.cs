namespace Novell.Talsario.CAService {
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void importCSRCompletedEventHandler(object sender, importCSRCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void issueCertificateCompletedEventHandler(object sender, issueCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void importCertificateCompletedEventHandler(object sender, importCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getCertificateCompletedEventHandler(object sender, getCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void signCertificateCompletedEventHandler(object sender, signCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void remintCertificateCompletedEventHandler(object sender, remintCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getCanceledRemintsCompletedEventHandler(object sender, getCanceledRemintsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void setCertificateOpStatusCompletedEventHandler(object sender, setCertificateOpStatusCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void activateCertificateCompletedEventHandler(object sender, activateCertificateCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void issueTokenCompletedEventHandler(object sender, issueTokenCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.novell.com/talsario/caservice", IncludeInSchema=false)]
    public enum ItemChoiceType {
        
        authToken,
        
        deviceGUID,
    }

	[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.novell.com/talsario/caservice", IncludeInSchema = false)]
	public enum ItemChoiceType1
	{

		authToken,

		deviceGUID,
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
	[System.SerializableAttribute()]
	[System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://www.novell.com/talsario/caservice", IncludeInSchema = false)]
	public enum ItemChoiceType2
	{

		authToken,

		deviceGUID,
	}
}
