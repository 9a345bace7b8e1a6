<%@ Page Language="C#" %>
<%@ Register TagPrefix="SharePoint" Namespace="Microsoft.SharePoint.WebPartPages" Assembly="Stubs" %>
<%@ Register TagPrefix="SolnoVik" Namespace="SolnoVik" Assembly="SolnoVik" %>
<html>
<body>
<SharePoint:WebPartZone ID="Zone" runat="server">
  <SharePoint:QueryStringFieldProvider ID="Provider" Parameter="profile" runat="server" />
  <SolnoVik:MiroDex ID="Spotlight" Title="Spotlight On" runat="server" SpecificUser="contoso\bob"
    Layout="Right" BGColor="#f4f4f8" Options="maxvalues=2"
    Template="{PictureURL}<p><b>{FirstName} {LastName}</b> {email}</p>{Title}, {Department}<br>[Manager=Manager: ]{Manager}<br>Skills: {SPS-Skills?}<br>{AboutMe:8}" />
</SharePoint:WebPartZone>
</body>
</html>
