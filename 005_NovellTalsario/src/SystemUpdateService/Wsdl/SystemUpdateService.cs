namespace Novell.Talsario.SystemUpdateService.Wsdl {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getAllAssignedSystemUpdateCommandsCompletedEventHandler(object sender, getAllAssignedSystemUpdateCommandsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getAssignedSystemUpdateCommandsCompletedEventHandler(object sender, getAssignedSystemUpdateCommandsCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getAssignedSystemUpdatesCompletedEventHandler(object sender, getAssignedSystemUpdatesCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getCurrentZeUSConfigCompletedEventHandler(object sender, getCurrentZeUSConfigCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void getSystemUpdatesCompletedEventHandler(object sender, getSystemUpdatesCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void pingCompletedEventHandler(object sender, pingCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void resetAssignedSystemUpdatesCompletedEventHandler(object sender, resetAssignedSystemUpdatesCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.0.30319.17929")]
    public delegate void setDeviceUpdateStatusCompletedEventHandler(object sender, setDeviceUpdateStatusCompletedEventArgs e);
}
