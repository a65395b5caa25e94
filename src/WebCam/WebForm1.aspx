<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="WebForm1.aspx.cs" Inherits="webcam.WebForm1" %>
<!DOCTYPE html>
<html>
<head runat="server">
  <title>WebCam</title>
</head>
<body>
  <form id="form1" runat="server">
    <input type="file" id="file" accept="image/*" onchange="upload(this.files[0])" />
    <div><img id="shot" alt="" /></div>
  </form>
  <script type="text/javascript">
    // Posts the image as the request body; setImg answers with the saved file's path relative to this page.
    function upload(file) {
      var xhr = new XMLHttpRequest();
      xhr.open("POST", "setImg.ashx");
      xhr.onload = function () { if (xhr.status == 200) document.getElementById("shot").src = xhr.responseText; };
      xhr.send(file);
    }
  </script>
</body>
</html>
