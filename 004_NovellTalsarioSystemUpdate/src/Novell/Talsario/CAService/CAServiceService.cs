using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace Novell.Talsario.CAService
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name = "CAServiceBinding",Namespace = "http://www.novell.com/talsario/webservice/caservice")]
    public class CAServiceService : System.Web.Services.Protocols.SoapHttpClientProtocol {

        private System.Threading.SendOrPostCallback issueTokenOperationCompleted;

        private System.Threading.SendOrPostCallback signCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback remintCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback importCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback setCertificateOpStatusOperationCompleted;

        private System.Threading.SendOrPostCallback getCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback importCSROperationCompleted;

        private System.Threading.SendOrPostCallback issueCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback activateCertificateOperationCompleted;

        private System.Threading.SendOrPostCallback getCanceledRemintsOperationCompleted;

        /// <remarks/>
        public CAServiceService() {
            this.Url = "http://localhost:8080/talsario-ca-service/talsario-ca-service";
        }

        /// <remarks/>
        public event issueTokenCompletedEventHandler issueTokenCompleted;

        /// <remarks/>
        public event signCertificateCompletedEventHandler signCertificateCompleted;

        /// <remarks/>
        public event remintCertificateCompletedEventHandler remintCertificateCompleted;

        /// <remarks/>
        public event importCertificateCompletedEventHandler importCertificateCompleted;

        /// <remarks/>
        public event setCertificateOpStatusCompletedEventHandler setCertificateOpStatusCompleted;

        /// <remarks/>
        public event getCertificateCompletedEventHandler getCertificateCompleted;

        /// <remarks/>
        public event importCSRCompletedEventHandler importCSRCompleted;

        /// <remarks/>
        public event issueCertificateCompletedEventHandler issueCertificateCompleted;

        /// <remarks/>
        public event activateCertificateCompletedEventHandler activateCertificateCompleted;

        /// <remarks/>
        public event getCanceledRemintsCompletedEventHandler getCanceledRemintsCompleted;

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/issueToken", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("IssueTokenResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public IssueTokenResponse issueToken([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] IssueTokenRequest IssueTokenRequest) {
            object[] results = this.Invoke("issueToken", new object[] {
                        IssueTokenRequest});
            return ((IssueTokenResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginissueToken(IssueTokenRequest IssueTokenRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("issueToken", new object[] {
                        IssueTokenRequest}, callback, asyncState);
        }

        /// <remarks/>
        public IssueTokenResponse EndissueToken(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((IssueTokenResponse)(results[0]));
        }

        /// <remarks/>
        public void issueTokenAsync(IssueTokenRequest IssueTokenRequest) {
            this.issueTokenAsync(IssueTokenRequest, null);
        }

        /// <remarks/>
        public void issueTokenAsync(IssueTokenRequest IssueTokenRequest, object userState) {
            if ((this.issueTokenOperationCompleted == null)) {
                this.issueTokenOperationCompleted = new System.Threading.SendOrPostCallback(this.OnissueTokenOperationCompleted);
            }
            this.InvokeAsync("issueToken", new object[] {
                        IssueTokenRequest}, this.issueTokenOperationCompleted, userState);
        }

        private void OnissueTokenOperationCompleted(object arg) {
            if ((this.issueTokenCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.issueTokenCompleted(this, new issueTokenCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/signCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("SignCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public SignCertificateResponse signCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] SignCertificateRequest SignCertificateRequest) {
            object[] results = this.Invoke("signCertificate", new object[] {
                        SignCertificateRequest});
            return ((SignCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginsignCertificate(SignCertificateRequest SignCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("signCertificate", new object[] {
                        SignCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public SignCertificateResponse EndsignCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SignCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void signCertificateAsync(SignCertificateRequest SignCertificateRequest) {
            this.signCertificateAsync(SignCertificateRequest, null);
        }

        /// <remarks/>
        public void signCertificateAsync(SignCertificateRequest SignCertificateRequest, object userState) {
            if ((this.signCertificateOperationCompleted == null)) {
                this.signCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsignCertificateOperationCompleted);
            }
            this.InvokeAsync("signCertificate", new object[] {
                        SignCertificateRequest}, this.signCertificateOperationCompleted, userState);
        }

        private void OnsignCertificateOperationCompleted(object arg) {
            if ((this.signCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.signCertificateCompleted(this, new signCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/remintCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("RemintCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public RemintCertificateResponse remintCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] RemintCertificateRequest RemintCertificateRequest) {
            object[] results = this.Invoke("remintCertificate", new object[] {
                        RemintCertificateRequest});
            return ((RemintCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginremintCertificate(RemintCertificateRequest RemintCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("remintCertificate", new object[] {
                        RemintCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public RemintCertificateResponse EndremintCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((RemintCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void remintCertificateAsync(RemintCertificateRequest RemintCertificateRequest) {
            this.remintCertificateAsync(RemintCertificateRequest, null);
        }

        /// <remarks/>
        public void remintCertificateAsync(RemintCertificateRequest RemintCertificateRequest, object userState) {
            if ((this.remintCertificateOperationCompleted == null)) {
                this.remintCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnremintCertificateOperationCompleted);
            }
            this.InvokeAsync("remintCertificate", new object[] {
                        RemintCertificateRequest}, this.remintCertificateOperationCompleted, userState);
        }

        private void OnremintCertificateOperationCompleted(object arg) {
            if ((this.remintCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.remintCertificateCompleted(this, new remintCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/importCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("ImportCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public ImportCertificateResponse importCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] ImportCertificateRequest ImportCertificateRequest) {
            object[] results = this.Invoke("importCertificate", new object[] {
                        ImportCertificateRequest});
            return ((ImportCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginimportCertificate(ImportCertificateRequest ImportCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("importCertificate", new object[] {
                        ImportCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public ImportCertificateResponse EndimportCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ImportCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void importCertificateAsync(ImportCertificateRequest ImportCertificateRequest) {
            this.importCertificateAsync(ImportCertificateRequest, null);
        }

        /// <remarks/>
        public void importCertificateAsync(ImportCertificateRequest ImportCertificateRequest, object userState) {
            if ((this.importCertificateOperationCompleted == null)) {
                this.importCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnimportCertificateOperationCompleted);
            }
            this.InvokeAsync("importCertificate", new object[] {
                        ImportCertificateRequest}, this.importCertificateOperationCompleted, userState);
        }

        private void OnimportCertificateOperationCompleted(object arg) {
            if ((this.importCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.importCertificateCompleted(this, new importCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/setCertificateOpStatus", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("SetCertificateOpStatusResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public SetCertificateOpStatusResponse setCertificateOpStatus([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] SetCertificateOpStatusRequest SetCertificateOpStatusRequest) {
            object[] results = this.Invoke("setCertificateOpStatus", new object[] {
                        SetCertificateOpStatusRequest});
            return ((SetCertificateOpStatusResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginsetCertificateOpStatus(SetCertificateOpStatusRequest SetCertificateOpStatusRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("setCertificateOpStatus", new object[] {
                        SetCertificateOpStatusRequest}, callback, asyncState);
        }

        /// <remarks/>
        public SetCertificateOpStatusResponse EndsetCertificateOpStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((SetCertificateOpStatusResponse)(results[0]));
        }

        /// <remarks/>
        public void setCertificateOpStatusAsync(SetCertificateOpStatusRequest SetCertificateOpStatusRequest) {
            this.setCertificateOpStatusAsync(SetCertificateOpStatusRequest, null);
        }

        /// <remarks/>
        public void setCertificateOpStatusAsync(SetCertificateOpStatusRequest SetCertificateOpStatusRequest, object userState) {
            if ((this.setCertificateOpStatusOperationCompleted == null)) {
                this.setCertificateOpStatusOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsetCertificateOpStatusOperationCompleted);
            }
            this.InvokeAsync("setCertificateOpStatus", new object[] {
                        SetCertificateOpStatusRequest}, this.setCertificateOpStatusOperationCompleted, userState);
        }

        private void OnsetCertificateOpStatusOperationCompleted(object arg) {
            if ((this.setCertificateOpStatusCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.setCertificateOpStatusCompleted(this, new setCertificateOpStatusCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/getCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("GetCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public GetCertificateResponse getCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] GetCertificateRequest GetCertificateRequest) {
            object[] results = this.Invoke("getCertificate", new object[] {
                        GetCertificateRequest});
            return ((GetCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BegingetCertificate(GetCertificateRequest GetCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getCertificate", new object[] {
                        GetCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public GetCertificateResponse EndgetCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((GetCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void getCertificateAsync(GetCertificateRequest GetCertificateRequest) {
            this.getCertificateAsync(GetCertificateRequest, null);
        }

        /// <remarks/>
        public void getCertificateAsync(GetCertificateRequest GetCertificateRequest, object userState) {
            if ((this.getCertificateOperationCompleted == null)) {
                this.getCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetCertificateOperationCompleted);
            }
            this.InvokeAsync("getCertificate", new object[] {
                        GetCertificateRequest}, this.getCertificateOperationCompleted, userState);
        }

        private void OngetCertificateOperationCompleted(object arg) {
            if ((this.getCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getCertificateCompleted(this, new getCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/importCSR", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("ImportCSRResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public ImportCSRResponse importCSR([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] ImportCSRRequest ImportCSRRequest) {
            object[] results = this.Invoke("importCSR", new object[] {
                        ImportCSRRequest});
            return ((ImportCSRResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginimportCSR(ImportCSRRequest ImportCSRRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("importCSR", new object[] {
                        ImportCSRRequest}, callback, asyncState);
        }

        /// <remarks/>
        public ImportCSRResponse EndimportCSR(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ImportCSRResponse)(results[0]));
        }

        /// <remarks/>
        public void importCSRAsync(ImportCSRRequest ImportCSRRequest) {
            this.importCSRAsync(ImportCSRRequest, null);
        }

        /// <remarks/>
        public void importCSRAsync(ImportCSRRequest ImportCSRRequest, object userState) {
            if ((this.importCSROperationCompleted == null)) {
                this.importCSROperationCompleted = new System.Threading.SendOrPostCallback(this.OnimportCSROperationCompleted);
            }
            this.InvokeAsync("importCSR", new object[] {
                        ImportCSRRequest}, this.importCSROperationCompleted, userState);
        }

        private void OnimportCSROperationCompleted(object arg) {
            if ((this.importCSRCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.importCSRCompleted(this, new importCSRCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/issueCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("IssueCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public IssueCertificateResponse issueCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] IssueCertificateRequest IssueCertificateRequest) {
            object[] results = this.Invoke("issueCertificate", new object[] {
                        IssueCertificateRequest});
            return ((IssueCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginissueCertificate(IssueCertificateRequest IssueCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("issueCertificate", new object[] {
                        IssueCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public IssueCertificateResponse EndissueCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((IssueCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void issueCertificateAsync(IssueCertificateRequest IssueCertificateRequest) {
            this.issueCertificateAsync(IssueCertificateRequest, null);
        }

        /// <remarks/>
        public void issueCertificateAsync(IssueCertificateRequest IssueCertificateRequest, object userState) {
            if ((this.issueCertificateOperationCompleted == null)) {
                this.issueCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnissueCertificateOperationCompleted);
            }
            this.InvokeAsync("issueCertificate", new object[] {
                        IssueCertificateRequest}, this.issueCertificateOperationCompleted, userState);
        }

        private void OnissueCertificateOperationCompleted(object arg) {
            if ((this.issueCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.issueCertificateCompleted(this, new issueCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/caservice/activateCertificate", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("ActivateCertificateResponse", Namespace="http://www.novell.com/talsario/caservice")]
        public ActivateCertificateResponse activateCertificate([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] ActivateCertificateRequest ActivateCertificateRequest) {
            object[] results = this.Invoke("activateCertificate", new object[] {
                        ActivateCertificateRequest});
            return ((ActivateCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BeginactivateCertificate(ActivateCertificateRequest ActivateCertificateRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("activateCertificate", new object[] {
                        ActivateCertificateRequest}, callback, asyncState);
        }

        /// <remarks/>
        public ActivateCertificateResponse EndactivateCertificate(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((ActivateCertificateResponse)(results[0]));
        }

        /// <remarks/>
        public void activateCertificateAsync(ActivateCertificateRequest ActivateCertificateRequest) {
            this.activateCertificateAsync(ActivateCertificateRequest, null);
        }

        /// <remarks/>
        public void activateCertificateAsync(ActivateCertificateRequest ActivateCertificateRequest, object userState) {
            if ((this.activateCertificateOperationCompleted == null)) {
                this.activateCertificateOperationCompleted = new System.Threading.SendOrPostCallback(this.OnactivateCertificateOperationCompleted);
            }
            this.InvokeAsync("activateCertificate", new object[] {
                        ActivateCertificateRequest}, this.activateCertificateOperationCompleted, userState);
        }

        private void OnactivateCertificateOperationCompleted(object arg) {
            if ((this.activateCertificateCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.activateCertificateCompleted(this, new activateCertificateCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        /// <remarks/>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://novell.com/talsario/webservice/caservice/soap/getCanceledRemints", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("GetCanceledRemintsResponse", Namespace="http://www.novell.com/talsario/caservice")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("CanceledRemintObject", IsNullable=false)]
        public CanceledRemintObject[] getCanceledRemints([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/caservice")] GetCanceledRemintsRequest GetCanceledRemintsRequest) {
            object[] results = this.Invoke("getCanceledRemints", new object[] {
                        GetCanceledRemintsRequest});
            return ((CanceledRemintObject[])(results[0]));
        }

        /// <remarks/>
        public System.IAsyncResult BegingetCanceledRemints(GetCanceledRemintsRequest GetCanceledRemintsRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getCanceledRemints", new object[] {
                        GetCanceledRemintsRequest}, callback, asyncState);
        }

        /// <remarks/>
        public CanceledRemintObject[] EndgetCanceledRemints(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((CanceledRemintObject[])(results[0]));
        }

        /// <remarks/>
        public void getCanceledRemintsAsync(GetCanceledRemintsRequest GetCanceledRemintsRequest) {
            this.getCanceledRemintsAsync(GetCanceledRemintsRequest, null);
        }

        /// <remarks/>
        public void getCanceledRemintsAsync(GetCanceledRemintsRequest GetCanceledRemintsRequest, object userState) {
            if ((this.getCanceledRemintsOperationCompleted == null)) {
                this.getCanceledRemintsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetCanceledRemintsOperationCompleted);
            }
            this.InvokeAsync("getCanceledRemints", new object[] {
                        GetCanceledRemintsRequest}, this.getCanceledRemintsOperationCompleted, userState);
        }

        private void OngetCanceledRemintsOperationCompleted(object arg) {
            if ((this.getCanceledRemintsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getCanceledRemintsCompleted(this, new getCanceledRemintsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        /// <remarks/>
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
    }
}
