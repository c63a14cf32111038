using System;

// RemoteViewer.exe 대역(stub): 런처가 설치하고 실행하는 원격지원 뷰어를 대신한다.
// 시작했다는 줄과 받은 인자를 한 줄에 하나씩 그대로 출력하고 끝난다.
namespace RemoteViewer
{
    internal static class ViewerMain
    {
        static void Main(string[] args)
        {
            Console.WriteLine("RemoteViewer started");
            foreach (string a in args) { Console.WriteLine(a); }
        }
    }
}
