<%@ Application Codebehind="src/Elratix.SolvaFen.ProvisioningGateway/Global.asax.cs" Inherits="Elratix.SolvaFen.ProvisioningGateway.WebApiApplication" Language="C#" %>
