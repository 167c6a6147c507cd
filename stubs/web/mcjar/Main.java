// Stand-in for the Minecraft server.jar (ValnoVik stubs/web/mcjar): the web stand-in compiles this
// at start and packs one jar per listed version, with stub/version.txt (the version id) and
// stub/gameserver.path (where gameserver.py lies on this machine). Running the jar runs the game
// server stand-in in its minecraft flavor with the jar's arguments, stdin/stdout passed through.
// GAMESERVER_PY overrides the script path, GAMESERVER_PYTHON the interpreter (default python3).
import java.io.BufferedReader;
import java.io.InputStream;
import java.io.InputStreamReader;
import java.nio.charset.StandardCharsets;
import java.util.ArrayList;
import java.util.List;

public final class Main {
    private static String resource(String name) throws Exception {
        try (InputStream in = Main.class.getResourceAsStream("/stub/" + name)) {
            if (in == null) return "";
            BufferedReader r = new BufferedReader(new InputStreamReader(in, StandardCharsets.UTF_8));
            String line = r.readLine();
            return line == null ? "" : line.trim();
        }
    }

    public static void main(String[] args) throws Exception {
        String script = System.getenv("GAMESERVER_PY");
        if (script == null || script.isEmpty()) script = resource("gameserver.path");
        String python = System.getenv("GAMESERVER_PYTHON");
        if (python == null || python.isEmpty()) python = "python3";
        List<String> command = new ArrayList<>();
        command.add(python);
        command.add(script);
        command.add("--flavor");
        command.add("minecraft");
        for (String a : args) command.add(a);
        ProcessBuilder pb = new ProcessBuilder(command).inheritIO();
        pb.environment().put("GAMESERVER_FLAVOR", "minecraft");
        pb.environment().put("GAMESERVER_MC_VERSION", resource("version.txt"));
        pb.environment().put("GAMESERVER_EXIT_WITH_PARENT", "1");
        Process p = pb.start();
        Runtime.getRuntime().addShutdownHook(new Thread(() -> { if (p.isAlive()) p.destroy(); }));
        System.exit(p.waitFor());
    }
}
