/*
 * Turns the category-loading flags and the server stage state into a CategoryWaitState, then into
 * the message shown by each of three views. A null stage state never counts as a server failure.
 */
using PRILERO.Core.Classification;
using PRILERO.Core.Messages;

namespace PRILERO.Core.Interface {
	public static class CategoryWait {
		public static bool ServerFailed(bool managedClient, bool categoriesReady, ServerStageState current) {
			// Reports a server failure only for a managed client still waiting on categories.
			return managedClient && !categoriesReady && current?.Condition == ServerStageCondition.Failed;
		}

		public static bool ServerRebuildFailed(bool managedClient, bool categoriesReady, ServerStageState current) {
			// The same server failure after categories are ready, which marks a later rebuild
			// failing.
			return managedClient && categoriesReady && current?.Condition == ServerStageCondition.Failed;
		}

		public static CategoryWaitState State(bool managedClient, bool categoriesReady, bool gaveUp, ServerStageState current) {
			// With categories ready the result is Loading whatever the other inputs are. Otherwise
			// gaveUp takes precedence over a server failure, and anything else stays Loading.
			return categoriesReady ? CategoryWaitState.Loading : gaveUp ? CategoryWaitState.Failed : ServerFailed(managedClient, false, current) ? CategoryWaitState.ServerFailed : CategoryWaitState.Loading;
		}

		public static Message Run(CategoryWaitState state) {
			// Each message method maps ServerFailed, Failed and every other state to its own key.
			return Message.Of(state == CategoryWaitState.ServerFailed ? "prilero_run_categories_server_failed" : state == CategoryWaitState.Failed ? "prilero_run_categories_failed" : "prilero_run_categories_loading");
		}

		public static Message StashNothing(CategoryWaitState state) {
			return Message.Of(state == CategoryWaitState.ServerFailed ? "prilero_stash_categories_server_failed" : state == CategoryWaitState.Failed ? "prilero_stash_categories_failed" : "prilero_stash_categories_partial");
		}

		public static Message AzuPending(CategoryWaitState state) {
			return Message.Of(state == CategoryWaitState.ServerFailed ? "prilero_azu_categories_server_failed" : state == CategoryWaitState.Failed ? "prilero_azu_categories_failed" : "prilero_azu_categories_pending");
		}
	}
}
