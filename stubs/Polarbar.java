/*
 * Stand-in for the Polarbar mail client, which is not part of this project: prints each
 * argument it gets, the PBM_UPDATE_ENABLE it sees and whether javafx.base is in its boot layer.
 */
public class Polarbar {
	public static void main(String[] args) {
		for (String arg : args)
			System.out.println("argument: " + arg);
		System.out.println("PBM_UPDATE_ENABLE=" + System.getenv("PBM_UPDATE_ENABLE"));
		System.out.println("javafx.base loaded: " + ModuleLayer.boot().findModule("javafx.base").isPresent());
	}
}
