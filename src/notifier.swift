// The ZenreNo notifier: built by the agent (Notifications.cs) into ZenreNo.app so that
// phone notifications show under ZenreNo's name and icon.
//   (no arguments)            read one request as JSON on stdin and show it
//   --status                  report the permission
//   --authorize --result F    ask for the permission and write the answer to F
// Exit codes: 0 allowed/shown, 3 not allowed, 5 not decided yet, 1 any other failure.
import Foundation
import UserNotifications

struct Request: Decodable {
    let title: String
    let subtitle: String?
    let body: String?
    let icon: String?
    let id: String?
}

let center = UNUserNotificationCenter.current()

func wait(_ work: (@escaping () -> Void) -> Void) {
    let done = DispatchSemaphore(value: 0)
    work { done.signal() }
    done.wait()
}

func permission() -> Int32 {
    var code: Int32 = 1
    wait { finish in
        center.getNotificationSettings { settings in
            switch settings.authorizationStatus {
            case .authorized, .provisional: code = 0
            case .denied: code = 3
            case .notDetermined: code = 5
            default: code = 1
            }
            finish()
        }
    }
    return code
}

func authorize() -> Int32 {
    var code: Int32 = 1
    wait { finish in
        center.requestAuthorization(options: [.alert, .sound]) { granted, _ in
            code = granted ? 0 : 3
            finish()
        }
    }
    return code == 0 ? 0 : permission()
}

func show() -> Int32 {
    let input = FileHandle.standardInput.readDataToEndOfFile()
    guard let req = try? JSONDecoder().decode(Request.self, from: input) else { return 1 }
    let allowed = permission()
    if allowed != 0 { return allowed }
    let content = UNMutableNotificationContent()
    content.title = req.title
    content.subtitle = req.subtitle ?? ""
    content.body = req.body ?? ""
    if let b64 = req.icon, let png = Data(base64Encoded: b64) {
        let file = FileManager.default.temporaryDirectory
            .appendingPathComponent(UUID().uuidString).appendingPathExtension("png")
        if (try? png.write(to: file)) != nil,
           let attachment = try? UNNotificationAttachment(identifier: "icon", url: file, options: nil) {
            content.attachments = [attachment]
        }
    }
    let request = UNNotificationRequest(identifier: req.id ?? UUID().uuidString, content: content, trigger: nil)
    var code: Int32 = 1
    wait { finish in
        center.add(request) { error in
            code = error == nil ? 0 : 1
            finish()
        }
    }
    return code
}

let args = CommandLine.arguments
if args.contains("--status") {
    exit(permission())
} else if args.contains("--authorize") {
    let answer = authorize()
    if let i = args.firstIndex(of: "--result"), i + 1 < args.count {
        try? String(answer).write(toFile: args[i + 1], atomically: true, encoding: .utf8)
    }
    exit(answer)
} else {
    exit(show())
}
