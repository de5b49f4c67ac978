<%@ Application Codebehind="src/ProvisioningGateway/Global.asax.cs" Inherits="Elratix.SolvaFen.ProvisioningGateway.WebApiApplication" Language="C#" %>
