namespace Novell.Talsario.SystemUpdateService.Wsdl {
    using System.Diagnostics;
    using System.Web.Services;
    using System.ComponentModel;
    using System.Web.Services.Protocols;
    using System;
    using System.Xml.Serialization;
    

    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Web.Services.WebServiceBindingAttribute(Name="SystemUpdateServiceBinding", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
    public class SystemUpdateServiceService : System.Web.Services.Protocols.SoapHttpClientProtocol {
        
        private System.Threading.SendOrPostCallback pingOperationCompleted;
        
        private System.Threading.SendOrPostCallback setDeviceUpdateStatusOperationCompleted;
        
        private System.Threading.SendOrPostCallback getAssignedSystemUpdatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback resetAssignedSystemUpdatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback getSystemUpdatesOperationCompleted;
        
        private System.Threading.SendOrPostCallback getAllAssignedSystemUpdateCommandsOperationCompleted;
        
        private System.Threading.SendOrPostCallback getAssignedSystemUpdateCommandsOperationCompleted;
        
        private System.Threading.SendOrPostCallback getCurrentZeUSConfigOperationCompleted;


        public event pingCompletedEventHandler pingCompleted;

        public event setDeviceUpdateStatusCompletedEventHandler setDeviceUpdateStatusCompleted;

        public event getAssignedSystemUpdatesCompletedEventHandler getAssignedSystemUpdatesCompleted;

        public event resetAssignedSystemUpdatesCompletedEventHandler resetAssignedSystemUpdatesCompleted;

        public event getSystemUpdatesCompletedEventHandler getSystemUpdatesCompleted;

        public event getAllAssignedSystemUpdateCommandsCompletedEventHandler getAllAssignedSystemUpdateCommandsCompleted;

        public event getAssignedSystemUpdateCommandsCompletedEventHandler getAssignedSystemUpdateCommandsCompleted;

        public event getCurrentZeUSConfigCompletedEventHandler getCurrentZeUSConfigCompleted;

        public SystemUpdateServiceService() {
            this.Url = "http://localhost:8080/talsario-systemupdate/";
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/ping", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("PingResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        public string ping([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] string PingRequest) {
            object[] results = this.Invoke("ping", new object[] {
                        PingRequest});
            return ((string)(results[0]));
        }

        public System.IAsyncResult Beginping(string PingRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("ping", new object[] {
                        PingRequest}, callback, asyncState);
        }

        public string Endping(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        public void pingAsync(string PingRequest) {
            this.pingAsync(PingRequest, null);
        }

        public void pingAsync(string PingRequest, object userState) {
            if ((this.pingOperationCompleted == null)) {
                this.pingOperationCompleted = new System.Threading.SendOrPostCallback(this.OnpingOperationCompleted);
            }
            this.InvokeAsync("ping", new object[] {
                        PingRequest}, this.pingOperationCompleted, userState);
        }

        private void OnpingOperationCompleted(object arg) {
            if ((this.pingCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.pingCompleted(this, new pingCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/setDeviceUpdateStatus", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("DeviceUpdateStatusResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        public DeviceUpdateStatusResponse setDeviceUpdateStatus([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] DeviceUpdateStatusRequest DeviceUpdateStatusRequest) {
            object[] results = this.Invoke("setDeviceUpdateStatus", new object[] {
                        DeviceUpdateStatusRequest});
            return ((DeviceUpdateStatusResponse)(results[0]));
        }

        public System.IAsyncResult BeginsetDeviceUpdateStatus(DeviceUpdateStatusRequest DeviceUpdateStatusRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("setDeviceUpdateStatus", new object[] {
                        DeviceUpdateStatusRequest}, callback, asyncState);
        }

        public DeviceUpdateStatusResponse EndsetDeviceUpdateStatus(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((DeviceUpdateStatusResponse)(results[0]));
        }

        public void setDeviceUpdateStatusAsync(DeviceUpdateStatusRequest DeviceUpdateStatusRequest) {
            this.setDeviceUpdateStatusAsync(DeviceUpdateStatusRequest, null);
        }

        public void setDeviceUpdateStatusAsync(DeviceUpdateStatusRequest DeviceUpdateStatusRequest, object userState) {
            if ((this.setDeviceUpdateStatusOperationCompleted == null)) {
                this.setDeviceUpdateStatusOperationCompleted = new System.Threading.SendOrPostCallback(this.OnsetDeviceUpdateStatusOperationCompleted);
            }
            this.InvokeAsync("setDeviceUpdateStatus", new object[] {
                        DeviceUpdateStatusRequest}, this.setDeviceUpdateStatusOperationCompleted, userState);
        }

        private void OnsetDeviceUpdateStatusOperationCompleted(object arg) {
            if ((this.setDeviceUpdateStatusCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.setDeviceUpdateStatusCompleted(this, new setDeviceUpdateStatusCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/getAssignedSystemUpdates", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("AssignedSystemUpdatesResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("AssignedSystemUpdate", IsNullable=false)]
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] getAssignedSystemUpdates([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] AssignedSystemUpdatesRequest AssignedSystemUpdatesRequest) {
            object[] results = this.Invoke("getAssignedSystemUpdates", new object[] {
                        AssignedSystemUpdatesRequest});
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public System.IAsyncResult BegingetAssignedSystemUpdates(AssignedSystemUpdatesRequest AssignedSystemUpdatesRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getAssignedSystemUpdates", new object[] {
                        AssignedSystemUpdatesRequest}, callback, asyncState);
        }

        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] EndgetAssignedSystemUpdates(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public void getAssignedSystemUpdatesAsync(AssignedSystemUpdatesRequest AssignedSystemUpdatesRequest) {
            this.getAssignedSystemUpdatesAsync(AssignedSystemUpdatesRequest, null);
        }

        public void getAssignedSystemUpdatesAsync(AssignedSystemUpdatesRequest AssignedSystemUpdatesRequest, object userState) {
            if ((this.getAssignedSystemUpdatesOperationCompleted == null)) {
                this.getAssignedSystemUpdatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetAssignedSystemUpdatesOperationCompleted);
            }
            this.InvokeAsync("getAssignedSystemUpdates", new object[] {
                        AssignedSystemUpdatesRequest}, this.getAssignedSystemUpdatesOperationCompleted, userState);
        }

        private void OngetAssignedSystemUpdatesOperationCompleted(object arg) {
            if ((this.getAssignedSystemUpdatesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getAssignedSystemUpdatesCompleted(this, new getAssignedSystemUpdatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/resetAssignedSystemUpdates", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("AssignedSystemUpdatesResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("AssignedSystemUpdate", IsNullable=false)]
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] resetAssignedSystemUpdates([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] ResetAssignedSystemUpdatesRequest ResetAssignedSystemUpdatesRequest) {
            object[] results = this.Invoke("resetAssignedSystemUpdates", new object[] {
                        ResetAssignedSystemUpdatesRequest});
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public System.IAsyncResult BeginresetAssignedSystemUpdates(ResetAssignedSystemUpdatesRequest ResetAssignedSystemUpdatesRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("resetAssignedSystemUpdates", new object[] {
                        ResetAssignedSystemUpdatesRequest}, callback, asyncState);
        }

        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] EndresetAssignedSystemUpdates(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public void resetAssignedSystemUpdatesAsync(ResetAssignedSystemUpdatesRequest ResetAssignedSystemUpdatesRequest) {
            this.resetAssignedSystemUpdatesAsync(ResetAssignedSystemUpdatesRequest, null);
        }

        public void resetAssignedSystemUpdatesAsync(ResetAssignedSystemUpdatesRequest ResetAssignedSystemUpdatesRequest, object userState) {
            if ((this.resetAssignedSystemUpdatesOperationCompleted == null)) {
                this.resetAssignedSystemUpdatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnresetAssignedSystemUpdatesOperationCompleted);
            }
            this.InvokeAsync("resetAssignedSystemUpdates", new object[] {
                        ResetAssignedSystemUpdatesRequest}, this.resetAssignedSystemUpdatesOperationCompleted, userState);
        }

        private void OnresetAssignedSystemUpdatesOperationCompleted(object arg) {
            if ((this.resetAssignedSystemUpdatesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.resetAssignedSystemUpdatesCompleted(this, new resetAssignedSystemUpdatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/getSystemUpdates", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("AssignedSystemUpdatesResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("AssignedSystemUpdate", IsNullable=false)]
        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] getSystemUpdates([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] GetSystemUpdatesRequest GetSystemUpdatesRequest) {
            object[] results = this.Invoke("getSystemUpdates", new object[] {
                        GetSystemUpdatesRequest});
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public System.IAsyncResult BegingetSystemUpdates(GetSystemUpdatesRequest GetSystemUpdatesRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getSystemUpdates", new object[] {
                        GetSystemUpdatesRequest}, callback, asyncState);
        }

        public AssignedSystemUpdatesResponseAssignedSystemUpdate[] EndgetSystemUpdates(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AssignedSystemUpdatesResponseAssignedSystemUpdate[])(results[0]));
        }

        public void getSystemUpdatesAsync(GetSystemUpdatesRequest GetSystemUpdatesRequest) {
            this.getSystemUpdatesAsync(GetSystemUpdatesRequest, null);
        }

        public void getSystemUpdatesAsync(GetSystemUpdatesRequest GetSystemUpdatesRequest, object userState) {
            if ((this.getSystemUpdatesOperationCompleted == null)) {
                this.getSystemUpdatesOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetSystemUpdatesOperationCompleted);
            }
            this.InvokeAsync("getSystemUpdates", new object[] {
                        GetSystemUpdatesRequest}, this.getSystemUpdatesOperationCompleted, userState);
        }

        private void OngetSystemUpdatesOperationCompleted(object arg) {
            if ((this.getSystemUpdatesCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getSystemUpdatesCompleted(this, new getSystemUpdatesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/getAllAssignedSystemUpdateCommands", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("AllAssignedSystemUpdateCommandsResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("SystemUpdateCommand", IsNullable=false)]
        public AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[] getAllAssignedSystemUpdateCommands([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] AllAssignedSystemUpdateCommandsRequest AllAssignedSystemUpdateCommandsRequest) {
            object[] results = this.Invoke("getAllAssignedSystemUpdateCommands", new object[] {
                        AllAssignedSystemUpdateCommandsRequest});
            return ((AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(results[0]));
        }

        public System.IAsyncResult BegingetAllAssignedSystemUpdateCommands(AllAssignedSystemUpdateCommandsRequest AllAssignedSystemUpdateCommandsRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getAllAssignedSystemUpdateCommands", new object[] {
                        AllAssignedSystemUpdateCommandsRequest}, callback, asyncState);
        }

        public AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[] EndgetAllAssignedSystemUpdateCommands(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AllAssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(results[0]));
        }

        public void getAllAssignedSystemUpdateCommandsAsync(AllAssignedSystemUpdateCommandsRequest AllAssignedSystemUpdateCommandsRequest) {
            this.getAllAssignedSystemUpdateCommandsAsync(AllAssignedSystemUpdateCommandsRequest, null);
        }

        public void getAllAssignedSystemUpdateCommandsAsync(AllAssignedSystemUpdateCommandsRequest AllAssignedSystemUpdateCommandsRequest, object userState) {
            if ((this.getAllAssignedSystemUpdateCommandsOperationCompleted == null)) {
                this.getAllAssignedSystemUpdateCommandsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetAllAssignedSystemUpdateCommandsOperationCompleted);
            }
            this.InvokeAsync("getAllAssignedSystemUpdateCommands", new object[] {
                        AllAssignedSystemUpdateCommandsRequest}, this.getAllAssignedSystemUpdateCommandsOperationCompleted, userState);
        }

        private void OngetAllAssignedSystemUpdateCommandsOperationCompleted(object arg) {
            if ((this.getAllAssignedSystemUpdateCommandsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getAllAssignedSystemUpdateCommandsCompleted(this, new getAllAssignedSystemUpdateCommandsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/getAssignedSystemUpdateCommands", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlArrayAttribute("AssignedSystemUpdateCommandsResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        [return: System.Xml.Serialization.XmlArrayItemAttribute("SystemUpdateCommand", IsNullable=false)]
        public AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] getAssignedSystemUpdateCommands([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] AssignedSystemUpdateCommandsRequest AssignedSystemUpdateCommandsRequest) {
            object[] results = this.Invoke("getAssignedSystemUpdateCommands", new object[] {
                        AssignedSystemUpdateCommandsRequest});
            return ((AssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(results[0]));
        }

        public System.IAsyncResult BegingetAssignedSystemUpdateCommands(AssignedSystemUpdateCommandsRequest AssignedSystemUpdateCommandsRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getAssignedSystemUpdateCommands", new object[] {
                        AssignedSystemUpdateCommandsRequest}, callback, asyncState);
        }

        public AssignedSystemUpdateCommandsResponseSystemUpdateCommand[] EndgetAssignedSystemUpdateCommands(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((AssignedSystemUpdateCommandsResponseSystemUpdateCommand[])(results[0]));
        }

        public void getAssignedSystemUpdateCommandsAsync(AssignedSystemUpdateCommandsRequest AssignedSystemUpdateCommandsRequest) {
            this.getAssignedSystemUpdateCommandsAsync(AssignedSystemUpdateCommandsRequest, null);
        }

        public void getAssignedSystemUpdateCommandsAsync(AssignedSystemUpdateCommandsRequest AssignedSystemUpdateCommandsRequest, object userState) {
            if ((this.getAssignedSystemUpdateCommandsOperationCompleted == null)) {
                this.getAssignedSystemUpdateCommandsOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetAssignedSystemUpdateCommandsOperationCompleted);
            }
            this.InvokeAsync("getAssignedSystemUpdateCommands", new object[] {
                        AssignedSystemUpdateCommandsRequest}, this.getAssignedSystemUpdateCommandsOperationCompleted, userState);
        }

        private void OngetAssignedSystemUpdateCommandsOperationCompleted(object arg) {
            if ((this.getAssignedSystemUpdateCommandsCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getAssignedSystemUpdateCommandsCompleted(this, new getAssignedSystemUpdateCommandsCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://www.novell.com/talsario/webservice/systemupdate/getCurrentZeUSConfig", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Bare)]
        [return: System.Xml.Serialization.XmlElementAttribute("getCurrentZeUSConfigResponse", Namespace="http://www.novell.com/talsario/webservice/systemupdate")]
        public getCurrentZeUSConfigResponse getCurrentZeUSConfig([System.Xml.Serialization.XmlElementAttribute(Namespace="http://www.novell.com/talsario/webservice/systemupdate")] getCurrentZeUSConfigRequest getCurrentZeUSConfigRequest) {
            object[] results = this.Invoke("getCurrentZeUSConfig", new object[] {
                        getCurrentZeUSConfigRequest});
            return ((getCurrentZeUSConfigResponse)(results[0]));
        }

        public System.IAsyncResult BegingetCurrentZeUSConfig(getCurrentZeUSConfigRequest getCurrentZeUSConfigRequest, System.AsyncCallback callback, object asyncState) {
            return this.BeginInvoke("getCurrentZeUSConfig", new object[] {
                        getCurrentZeUSConfigRequest}, callback, asyncState);
        }

        public getCurrentZeUSConfigResponse EndgetCurrentZeUSConfig(System.IAsyncResult asyncResult) {
            object[] results = this.EndInvoke(asyncResult);
            return ((getCurrentZeUSConfigResponse)(results[0]));
        }

        public void getCurrentZeUSConfigAsync(getCurrentZeUSConfigRequest getCurrentZeUSConfigRequest) {
            this.getCurrentZeUSConfigAsync(getCurrentZeUSConfigRequest, null);
        }

        public void getCurrentZeUSConfigAsync(getCurrentZeUSConfigRequest getCurrentZeUSConfigRequest, object userState) {
            if ((this.getCurrentZeUSConfigOperationCompleted == null)) {
                this.getCurrentZeUSConfigOperationCompleted = new System.Threading.SendOrPostCallback(this.OngetCurrentZeUSConfigOperationCompleted);
            }
            this.InvokeAsync("getCurrentZeUSConfig", new object[] {
                        getCurrentZeUSConfigRequest}, this.getCurrentZeUSConfigOperationCompleted, userState);
        }

        private void OngetCurrentZeUSConfigOperationCompleted(object arg) {
            if ((this.getCurrentZeUSConfigCompleted != null)) {
                System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
                this.getCurrentZeUSConfigCompleted(this, new getCurrentZeUSConfigCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
            }
        }
        
        public new void CancelAsync(object userState) {
            base.CancelAsync(userState);
        }
    }
}
