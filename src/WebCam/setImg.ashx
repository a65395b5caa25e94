<%@ WebHandler Language="C#" Class="webcam.setImg" %>
